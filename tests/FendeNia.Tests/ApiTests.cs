/*
 * Each test drives Api against a ScriptedSite. The test sets the reply body the site will send
 * back, calls one Api method, and then checks two things: the path, query, form fields and
 * Authorization header of the last request the site saw, and what Api made of that reply. Several
 * tests dispose the site partway through, so later calls find no server. Those tests expect false,
 * null or a network-error text rather than an exception.
 */
namespace FendeNia.Tests;

/// <summary>
/// Api.BaseUrl is static, so every test that points it at a ScriptedSite stays in this one class,
/// whose tests run one after another.
/// </summary>
public class ApiTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own site and
    /// its own Api with an empty Token.
    /// </summary>
    private readonly ScriptedSite _site = new();
    private readonly Api _api = new();

    /// <summary>
    /// BaseUrl has to point at this site before the first call, or the requests would go to
    /// whatever address the last test left there.
    /// </summary>
    public ApiTests() { Api.BaseUrl = _site.Url; }

    /// <summary>
    /// Tests that already disposed the site in their own body reach this second Dispose as well.
    /// </summary>
    public void Dispose() => _site.Dispose();

    // One test a job, as MainWindow calls the Api.

    [Fact]
    public async Task PasswordLogin_PostsCredentialsWithoutBearer_AndPassesTheSitesErrorOn()
    {
        // is_tech arrives as the text "1" but is expected as true at the end, so the user fields
        // must accept "1" as well as a JSON bool.
        _site.Reply = """{"token":"sess-1","user":{"username":"bob","rank":"admin","is_admin":true,"is_tech":"1"}}""";
        var r = await _api.Login("bob", "secret");
        Assert.Equal("/api/auth.php?action=login", _site.Last.PathAndQuery);
        Assert.Equal("bob", _site.Last.Form["username"]);
        Assert.Equal("secret", _site.Last.Form["password"]);
        // A fresh Api has no Token, so a login goes out with no Authorization header.
        Assert.Null(_site.Last.Authorization);
        Assert.Equal("sess-1", r.token);
        // The reply has no two_factor key, and the missing key must read as false.
        Assert.False(r.two_factor);
        Assert.Equal(("bob", "admin", true, true), (r.user.username, r.user.rank, r.user.is_admin, r.user.is_tech));

        // On an error reply, no token comes back and the site's text reaches the caller unchanged.
        _site.Reply = """{"error":"Неверный пароль"}""";
        r = await _api.Login("bob", "wrong");
        Assert.Null(r.token);
        Assert.Equal("Неверный пароль", r.error);
    }

    [Fact]
    public async Task TwoFactor_LoginThenPinThenSms_SetsTheSessionToken()
    {
        // An owner login gives no session token yet, only the twofa_token that the next two steps
        // send back.
        _site.Reply = """{"two_factor":true,"twofa_token":"tf-1","mode":"owner"}""";
        var r = await _api.Login("owner", "pw");
        Assert.True(r.two_factor);
        Assert.Equal(("tf-1", "owner"), (r.twofa_token, r.mode));

        // A wrong PIN must surface the site's error. The same twofa_token can then be tried again
        // with the right PIN.
        _site.Reply = """{"error":"Неверный PIN"}""";
        Assert.Equal("Неверный PIN", (await _api.TwofaPin("tf-1", "0000")).error);
        _site.Reply = """{"debug_code":"123456"}""";
        var pin = await _api.TwofaPin("tf-1", "4321");
        Assert.Equal("/api/auth.php?action=2fa-pin", _site.Last.PathAndQuery);
        Assert.Equal(("tf-1", "4321"), (_site.Last.Form["twofa_token"], _site.Last.Form["pin"]));
        Assert.Null(pin.error);
        Assert.Equal("123456", pin.debug_code);

        _site.Reply = """{"token":"sess-2"}""";
        // A null result from TwofaSms means success, and the session token from the reply is kept
        // in _api.Token for later admin calls.
        Assert.Null(await _api.TwofaSms("tf-1", "123456"));
        Assert.Equal("/api/auth.php?action=2fa-sms", _site.Last.PathAndQuery);
        Assert.Equal(("tf-1", "123456"), (_site.Last.Form["twofa_token"], _site.Last.Form["sms_code"]));
        // The 2FA steps identify themselves only by twofa_token in the form, never by a bearer
        // header.
        Assert.Null(_site.Last.Authorization);
        Assert.Equal("sess-2", _api.Token);
    }

    [Fact]
    public async Task ServerAction_PostsAct_AndIsTrueOnlyOnOk()
    {
        // Setting Token directly stands in place of a completed login, because admin calls take it
        // as the bearer.
        _api.Token = "sess-3";
        _site.Reply = """{"ok":true}""";
        Assert.True(await _api.Act("restart"));
        Assert.Equal("/api/admin.php?action=app-action", _site.Last.PathAndQuery);
        Assert.Equal("restart", _site.Last.Form["act"]);
        Assert.Equal("Bearer sess-3", _site.Last.Authorization);

        // Act must be false in three cases: an explicit false, a reply with no ok key, and a site
        // that is no longer there.
        _site.Reply = """{"ok":false}""";
        Assert.False(await _api.Act("stop"));
        _site.Reply = """{"error":"нет прав"}""";
        Assert.False(await _api.Act("lock"));
        _site.Dispose();
        Assert.False(await _api.Act("restart"));
    }

    [Fact]
    public async Task Resolving_PostsIdAndOkToEachKindsOwnAction()
    {
        _site.Reply = """{"ok":true}""";
        // Each kind posts to its own action, with the id as decimal text and the bool as "1" or
        // "0". For example, (8, false) goes out as id=8, ok=0.
        Assert.True(await _api.Fa2Resolve(7, true));
        Assert.Equal(("/api/admin.php?action=app-fa2", "7", "1"), (_site.Last.PathAndQuery, _site.Last.Form["id"], _site.Last.Form["ok"]));
        Assert.True(await _api.LoginResolve(8, false));
        Assert.Equal(("/api/admin.php?action=app-login", "8", "0"), (_site.Last.PathAndQuery, _site.Last.Form["id"], _site.Last.Form["ok"]));
        Assert.True(await _api.DepositResolve(9, true));
        Assert.Equal(("/api/admin.php?action=app-deposit", "9", "1"), (_site.Last.PathAndQuery, _site.Last.Form["id"], _site.Last.Form["ok"]));

        _site.Reply = """{"ok":false}""";
        Assert.False(await _api.DepositResolve(9, false));
    }

    [Fact]
    public async Task Ranks_PostNickAndGroupToAssignOrRemove()
    {
        _site.Reply = """{"message":"Выдано"}""";
        Assert.Equal("Выдано", await _api.Priv("bob", "star", true));
        Assert.Equal(("/api/admin.php?action=priv-assign", "bob", "star"), (_site.Last.PathAndQuery, _site.Last.Form["nick"], _site.Last.Form["group"]));
        _site.Reply = """{"message":"Снято"}""";
        Assert.Equal("Снято", await _api.Priv("bob", "star", false));
        Assert.Equal(("/api/admin.php?action=priv-remove", "bob", "star"), (_site.Last.PathAndQuery, _site.Last.Form["nick"], _site.Last.Form["group"]));
        // With the site gone, Priv returns a text starting with the network-error prefix instead
        // of throwing.
        _site.Dispose();
        Assert.StartsWith("Ошибка сети: ", await _api.Priv("bob", "star", true));
    }

    [Fact]
    public async Task Logout_PostsWithTheBearerToken_AndThrowsNothingWhenTheSiteIsGone()
    {
        _api.Token = "sess-4";
        await _api.Logout();
        Assert.Equal("/api/admin.php?action=app-logout", _site.Last.PathAndQuery);
        Assert.Equal("Bearer sess-4", _site.Last.Authorization);

        // Nothing is asserted after this call, so the test only checks that Logout does not throw
        // when no server answers.
        _site.Dispose();
        await _api.Logout();
    }

    [Fact]
    public async Task Poll_SendsTheBearerToken_AndFillsEveryValue()
    {
        _api.Token = "sess-5";
        // Each list holds one item with every field filled, so a field that Api fails to map shows
        // up as a mismatch below.
        _site.Reply = """
            {"ok":true,"is_owner":true,"username":"owner","status":{"online":true,"players":3,"max":50},
             "online":[{"nick":"Steve","group":"star","world":"world","sec":3725,"hp":20,"ping":42}],
             "fa2":[{"id":1,"mc_nick":"Alex","created_at":"12:00"}],
             "login_alerts":[{"id":2,"device":"Windows","ip":"127.0.0.1","geo":"Москва","created_at":"12:01"}],
             "deposits":[{"id":3,"username":"bob","amount":500,"created_at":"12:02"}],
             "orders":[{"id":4,"minecraft_nick":"Steve","total":299,"status":"paid","created_at":"12:03"}],
             "tickets":[{"id":5,"username":"bob","subject":"Не выдали","updated_at":"12:04"}]}
            """;
        var p = await _api.Poll();
        Assert.Equal("/api/admin.php?action=app-poll", _site.Last.PathAndQuery);
        Assert.Equal("Bearer sess-5", _site.Last.Authorization);
        Assert.Equal((true, true, "owner"), (p.ok, p.is_owner, p.username));
        // sec stays raw seconds: 3725 is expected as 3725, not converted to 1 h 2 min 5 s.
        Assert.Equal((true, 3, 50), (p.status.online, p.status.players, p.status.max));
        var op = Assert.Single(p.online);
        Assert.Equal(("Steve", "star", "world", 3725, 20, 42), (op.nick, op.group, op.world, op.sec, op.hp, op.ping));
        var f = Assert.Single(p.fa2);
        Assert.Equal((1, "Alex", "12:00"), (f.id, f.mc_nick, f.created_at));
        var a = Assert.Single(p.login_alerts);
        Assert.Equal((2, "Windows", "127.0.0.1", "Москва", "12:01"), (a.id, a.device, a.ip, a.geo, a.created_at));
        var d = Assert.Single(p.deposits);
        Assert.Equal((3, "bob", 500, "12:02"), (d.id, d.username, d.amount, d.created_at));
        var o = Assert.Single(p.orders);
        Assert.Equal((4, "Steve", 299, "paid", "12:03"), (o.id, o.minecraft_nick, o.total, o.status, o.created_at));
        var t = Assert.Single(p.tickets);
        Assert.Equal((5, "bob", "Не выдали", "12:04"), (t.id, t.username, t.subject, t.updated_at));
    }

    // The rules those jobs rest on.

    [Theory]
    [InlineData("true")]
    [InlineData("\"true\"")]
    [InlineData("\"1\"")]
    public async Task TwoFactorAndOk_ReadTrueFromBoolTrueTextTrueAndOne(string value)
    {
        // value is spliced in unquoted, so "\"1\"" yields {"two_factor":"1","ok":"1"} and "true"
        // yields JSON bools.
        _site.Reply = "{\"two_factor\":" + value + ",\"ok\":" + value + "}";
        Assert.True((await _api.Login("owner", "pw")).two_factor);
        // Act reads the same reply, so ok must follow the same rule as two_factor.
        Assert.True(await _api.Act("unlock"));
    }

    [Fact]
    public async Task TwofaSms_PassesAnErrorOn_AndSaysErrorOnAnEmptyReply()
    {
        _site.Reply = """{"error":"Неверный код"}""";
        Assert.Equal("Неверный код", await _api.TwofaSms("tf-1", "000000"));
        // An empty object gives the generic error text, and Token stays empty because no token
        // arrived.
        _site.Reply = "{}";
        Assert.Equal("Ошибка", await _api.TwofaSms("tf-1", "000000"));
        Assert.Equal("", _api.Token);
    }

    [Fact]
    public async Task Priv_PrefersMessageOverError_AndSaysDoneWhenNeitherComes()
    {
        // When a reply has both keys, message wins over error.
        _site.Reply = """{"message":"Выдано","error":"x"}""";
        Assert.Equal("Выдано", await _api.Priv("bob", "star", true));
        _site.Reply = """{"error":"Игрок не в сети"}""";
        Assert.Equal("Игрок не в сети", await _api.Priv("bob", "star", true));
        // When a reply has neither key, Priv falls back to a fixed success text.
        _site.Reply = "{}";
        Assert.Equal("Готово", await _api.Priv("bob", "star", true));
    }

    [Fact]
    public async Task Poll_GivesNullOnAReplyThatIsNotJson_OrWhenTheSiteIsGone()
    {
        // A body that is not JSON must give null, the same result as no server at all.
        _site.Reply = "<html>502 Bad Gateway</html>";
        Assert.Null(await _api.Poll());
        _site.Dispose();
        Assert.Null(await _api.Poll());
    }
}
