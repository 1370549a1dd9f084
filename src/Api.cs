/*
 * Wraps a site's form-POST HTTP API for a login and moderation client. Every call goes through
 * PostGet, which form-encodes the fields, adds a Bearer header once Token is non-empty and returns
 * the raw body; PostJson parses that body with JsonOpts. Login and TwofaPin only copy the reply
 * into result objects, while TwofaSms is the step that stores the session token in Token, so the
 * admin.php calls made after it carry the header. Poll, Act, Priv and Logout catch exceptions, but
 * Login, the 2FA calls and the three Resolve methods let them reach the caller.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace FendeNia;

public class Api
{
    /// <summary>
    /// Static, so every Api instance shares it; App.OnStartup may replace it, and PostGet appends
    /// paths by plain concatenation, so it needs its trailing slash.
    /// </summary>
    public static string BaseUrl = "https://donate.example/api/";
    /// <summary>
    /// Case-insensitive matching lets the snake_case reply keys meet these member names as written;
    /// IncludeFields lets them fill the models' public fields.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, IncludeFields = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// While empty, no Authorization header is sent; TwofaSms fills it, and Login only returns its
    /// token in LoginResult.token without storing it.
    /// </summary>
    public string Token = "";
    /// <summary>
    /// One client per instance, reused for every call; a request running past 20 seconds throws
    /// instead of hanging.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = System.TimeSpan.FromSeconds(20) };

    public Api() { _http.DefaultRequestHeaders.UserAgent.ParseAdd("FendeNia/1.2"); }

    private async Task<string> PostGet(string url, Dictionary<string,string> data)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + url) {
            Content = new FormUrlEncodedContent(data ?? new Dictionary<string,string>())
        };
        // Set per request rather than on the client's default headers, so a new Token takes effect
        // on the next call.
        if (!string.IsNullOrEmpty(Token)) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
        // The status code is not checked, so an error reply's body is returned and parsed like a
        // success.
        var resp = await _http.SendAsync(req);
        return await resp.Content.ReadAsStringAsync();
    }

    private async Task<T> PostJson<T>(string url, Dictionary<string,string> data)
    {
        var s = await PostGet(url, data);
        // A body that isn't valid JSON throws JsonException, which reaches the caller unless that
        // caller catches it.
        return JsonSerializer.Deserialize<T>(s, JsonOpts);
    }

    public async Task<LoginResult> Login(string username, string password)
    {
        // Values typed as object come back as JsonElement, whose ToString gives a string's text, a
        // number's digits, "True"/"False" for booleans and raw JSON for objects.
        var d = await PostJson<Dictionary<string,object>>("auth.php?action=login", new Dictionary<string,string>{ ["username"]=username,["password"]=password});
        var r = new LoginResult();
        if (d.TryGetValue("token", out var tok)) r.token = tok?.ToString();
        // JSON true gives "True" and the number or string 1 gives "1", so both count as set;
        // false, 0 or "yes" give false.
        if (d.TryGetValue("two_factor", out var tf)) r.two_factor = (tf?.ToString()=="True"||tf?.ToString()=="true"||tf?.ToString()=="1");
        if (d.TryGetValue("twofa_token", out var ftok)) r.twofa_token = ftok?.ToString();
        if (d.TryGetValue("mode", out var mode)) r.mode = mode?.ToString();
        if (d.TryGetValue("error", out var err)) r.error = err?.ToString();
        if (d.TryGetValue("user", out var u) && u != null) {
            // The nested object's ToString is its raw JSON, so it is parsed a second time; id,
            // minecraft_nick and balance are not copied and keep their defaults.
            var ujo = JsonSerializer.Deserialize<Dictionary<string,object>>(u.ToString(), JsonOpts);
            r.user = new UserPayload();
            if (ujo.TryGetValue("username", out var un)) r.user.username = un?.ToString();
            if (ujo.TryGetValue("rank", out var rk)) r.user.rank = rk?.ToString();
            // As for two_factor, the bool, the strings "true" and "1" all count as set.
            if (ujo.TryGetValue("is_admin", out var ia)) r.user.is_admin = (ia?.ToString()=="True"||ia?.ToString()=="true"||ia?.ToString()=="1");
            if (ujo.TryGetValue("is_tech", out var it)) r.user.is_tech = (it?.ToString()=="True"||it?.ToString()=="true"||it?.ToString()=="1");
        }
        return r;
    }

    public async Task<TwofaPinResult> TwofaPin(string token, string pin)
    {
        // token is the twofa_token from Login; the reply is only read, and no session token is
        // stored here.
        var d = await PostJson<Dictionary<string,object>>("auth.php?action=2fa-pin", new() { ["twofa_token"]=token,["pin"]=pin});
        var o = new TwofaPinResult();
        if (d.TryGetValue("error", out var e)) o.error = e?.ToString();
        if (d.TryGetValue("debug_code", out var dc)) o.debug_code = dc?.ToString();
        return o;
    }

    public async Task<string> TwofaSms(string token, string code)
    {
        var d = await PostJson<Dictionary<string,object>>("auth.php?action=2fa-sms", new() { ["twofa_token"]=token,["sms_code"]=code});
        // Null means success with Token now set; otherwise the server's error text, or the fixed
        // fallback when neither key is present.
        if (d.TryGetValue("token", out var tok) && tok != null) { Token = tok.ToString(); return null; }
        if (d.TryGetValue("error", out var err)) return err?.ToString();
        return "Ошибка";
    }

    public async Task<PollData> Poll()
    {
        // A site that can't be reached, or a reply that fails to parse, gives null instead of
        // throwing, so the caller must check for null.
        try
        {
            var s = await PostGet("admin.php?action=app-poll", new Dictionary<string,string>());
            // Keys missing from the reply leave the PollData defaults in place.
            return JsonSerializer.Deserialize<PollData>(s, JsonOpts);
        }
        catch { return null; }
    }

    public async Task<bool> Act(string act)
    {
        Dictionary<string,object> d;
        try { d = await PostJson<Dictionary<string,object>>("admin.php?action=app-action", new Dictionary<string,string>{ ["act"]=act }); } catch { return false; }
        // True only when "ok" is present and reads as true, "True" or "1"; a missing key, or a site
        // that can't be reached, counts as failure.
        return d.TryGetValue("ok", out var ok) && (ok?.ToString()=="True"||ok?.ToString()=="1"||ok?.ToString()=="true");
    }

    public async Task<bool> Fa2Resolve(int id, bool ok)
    {
        // id is sent as decimal text and ok as "1" or "0"; the two other Resolve methods differ
        // only in the action name.
        var d = await PostJson<Dictionary<string,object>>("admin.php?action=app-fa2", new Dictionary<string,string>{ ["id"]=id.ToString(),["ok"]=ok?"1":"0"});
        return d.TryGetValue("ok", out var r) && (r?.ToString()=="True"||r?.ToString()=="1"||r?.ToString()=="true");
    }

    public async Task<bool> LoginResolve(int id, bool ok)
    {
        var d = await PostJson<Dictionary<string,object>>("admin.php?action=app-login", new Dictionary<string,string>{ ["id"]=id.ToString(),["ok"]=ok?"1":"0"});
        return d.TryGetValue("ok", out var r) && (r?.ToString()=="True"||r?.ToString()=="1"||r?.ToString()=="true");
    }

    public async Task<bool> DepositResolve(int id, bool ok)
    {
        var d = await PostJson<Dictionary<string,object>>("admin.php?action=app-deposit", new Dictionary<string,string>{ ["id"]=id.ToString(),["ok"]=ok?"1":"0"});
        return d.TryGetValue("ok", out var r) && (r?.ToString()=="True"||r?.ToString()=="1"||r?.ToString()=="true");
    }

    /// <summary>
    /// give picks priv-assign or priv-remove. A message wins over an error, and "Готово" is
    /// returned when neither is present; a site that can't be reached gives "Ошибка сети: …".
    /// </summary>
    public async Task<string> Priv(string nick, string group, bool give)
    {
        Dictionary<string,object> d;
        // give true selects priv-assign, false selects priv-remove.
        try { d = await PostJson<Dictionary<string,object>>("admin.php?action=" + (give? "priv-assign":"priv-remove"), new Dictionary<string,string>{ ["nick"]=nick, ["group"]=group}); }
        catch (System.Exception ex) { return "Ошибка сети: " + ex.Message; }
        if (d.TryGetValue("message", out var m)) return m?.ToString();
        if (d.TryGetValue("error", out var e)) return e?.ToString();
        return "Готово";
    }

    /// <summary>
    /// Every failure is ignored, and Token is left as it was.
    /// </summary>
    public async Task Logout() { try { await PostGet("admin.php?action=app-logout", new Dictionary<string,string>()); } catch {} }
}
