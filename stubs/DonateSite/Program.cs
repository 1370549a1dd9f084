// Stand-in for the donation site's API (auth.php and admin.php), which we don't have: a plain
// in-memory server that answers the actions, form fields and reply keys that src/Api.cs uses.
// State is seeded at start from seed.json; there is no SMS gateway and no Telegram, so the codes
// they would carry come back as debug_code or are printed on this console.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning); // keeps the printed codes in sight
var app = builder.Build();
var state = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
var sessions = new Dictionary<string, JsonNode>();                      // session token -> account
var twofa = new Dictionary<string, (JsonNode Account, string? Code)>(); // twofa_token -> account, code awaited
string[] ranks = ["star", "energy", "fire", "diamond", "lord", "titan", "rw_anarchy_miner", "rw_anarchy_bandit", "rw_anarchy_baron", "rw_anarchy_king"];

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
string NewCode() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
JsonObject Error(string text) => new() { ["error"] = text };
JsonObject Ok(bool ok) => new() { ["ok"] = ok };

app.MapPost("/api/{file}", async (string file, HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    var bearer = req.Headers.Authorization.ToString();
    var token = bearer.StartsWith("Bearer ") ? bearer["Bearer ".Length..] : "";
    lock (state)
        return file switch
        {
            "auth.php" => Results.Json(Auth(req.Query["action"].ToString(), form)),
            "admin.php" => Results.Json(Admin(req.Query["action"].ToString(), form, token)),
            _ => Results.NotFound()
        };
});
app.Run();

JsonObject Auth(string action, IFormCollection form)
{
    var twofaToken = form["twofa_token"].ToString();
    switch (action)
    {
        case "login":
            var account = state["accounts"]!.AsArray().FirstOrDefault(a =>
                (string?)a!["username"] == form["username"].ToString() && (string?)a["password"] == form["password"].ToString());
            if (account == null) return Error("Неверный ник или пароль");
            var mode = (string?)account["mode"];
            if (mode == null) return NewSession(account, new() { ["user"] = User(account) });
            string? code = null;
            if (mode == "tech")
            {
                code = NewCode();
                Console.WriteLine($"[Telegram] код 2FA для {account["username"]}: {code}");
            }
            var started = NewToken();
            twofa[started] = (account, code);
            return new() { ["two_factor"] = true, ["twofa_token"] = started, ["mode"] = mode };
        case "2fa-pin":
            if (!twofa.TryGetValue(twofaToken, out var pinStep) || (string?)pinStep.Account["mode"] != "owner"
                || (string?)pinStep.Account["pin"] != form["pin"].ToString())
                return Error("Неверный PIN");
            var sms = NewCode();
            twofa[twofaToken] = (pinStep.Account, sms);
            return new() { ["debug_code"] = sms };
        case "2fa-sms":
            if (!twofa.TryGetValue(twofaToken, out var smsStep) || smsStep.Code == null || smsStep.Code != form["sms_code"].ToString())
                return Error("Неверный код");
            twofa.Remove(twofaToken);
            return NewSession(smsStep.Account, new());
        default:
            return Error("Неизвестное действие");
    }
}

JsonObject Admin(string action, IFormCollection form, string token)
{
    if (!sessions.TryGetValue(token, out var account)) return Ok(false);
    var owner = (string?)account["mode"] == "owner";
    switch (action)
    {
        case "app-poll":
            var poll = new JsonObject { ["ok"] = true, ["is_owner"] = owner, ["username"] = account["username"]!.DeepClone() };
            foreach (var key in new[] { "status", "online", "fa2", "login_alerts", "deposits", "orders", "tickets" })
                poll[key] = state[key]!.DeepClone();
            return poll;
        case "app-action":
            var act = form["act"].ToString();
            if (act is "lock" or "stop" && !owner || act is not ("restart" or "unlock" or "lock" or "stop")) return Ok(false);
            var status = state["status"]!;
            if (act == "stop")
            {
                status["online"] = false;
                status["players"] = 0;
                state["online"] = new JsonArray();
            }
            if (act == "restart") status["online"] = true;
            return Ok(true);
        case "app-fa2": return Resolve("fa2", form);
        case "app-login": return Resolve("login_alerts", form);
        case "app-deposit": return Resolve("deposits", form);
        case "priv-assign":
        case "priv-remove":
            var nick = form["nick"].ToString();
            var group = form["group"].ToString();
            if (nick == "") return Error("Введи ник игрока");
            var player = state["online"]!.AsArray().FirstOrDefault(p => (string?)p!["nick"] == nick);
            if (player == null) return Error($"Игрок {nick} не в сети");
            if (!ranks.Contains(group)) return Error($"Нет привилегии {group}");
            var give = action == "priv-assign";
            player["group"] = give ? group : "default";
            return new() { ["message"] = give ? $"{nick}: выдана привилегия {group}" : $"{nick}: привилегия {group} снята" };
        case "app-logout":
            sessions.Remove(token);
            return Ok(true);
        default:
            return Error("Неизвестное действие");
    }
}

JsonObject NewSession(JsonNode account, JsonObject reply)
{
    var token = NewToken();
    sessions[token] = account;
    reply["token"] = token;
    return reply;
}

JsonObject User(JsonNode account) => new()
{
    ["username"] = account["username"]!.DeepClone(),
    ["rank"] = account["rank"]!.DeepClone(),
    ["is_admin"] = account["is_admin"]!.DeepClone(),
    ["is_tech"] = account["is_tech"]!.DeepClone()
};

// The id of a pending item of that kind removes it; the site's approve or reject (ok) has nothing
// more to change here.
JsonObject Resolve(string kind, IFormCollection form)
{
    var items = state[kind]!.AsArray();
    var item = items.FirstOrDefault(i => i!["id"]!.ToString() == form["id"].ToString());
    if (item == null) return Ok(false);
    items.Remove(item);
    return Ok(true);
}
