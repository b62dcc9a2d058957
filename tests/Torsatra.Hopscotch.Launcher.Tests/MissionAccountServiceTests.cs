/*
 * Tests for the mission account service, which signs in with the stored tester key and keeps one
 * session token per server. They also cover display-name changes and the launch login codes it
 * fetches with that session. A fake HTTP handler routes each request by "METHOD path" to a
 * response built from the _routes table. Tests add or replace routes before calling Account(). A
 * request with no route throws KeyNotFoundException from the dictionary. Each call to Account()
 * saves the tester key again and builds a fresh service over the shared session store, so a second
 * instance can pick up the session saved by the first.
 */
using System.Net;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;

namespace Torsatra.Hopscotch.Launcher.Tests;

public sealed class MissionAccountServiceTests : IDisposable
{
    private const string Url = "https://mission.test";
    private readonly TempDir _temp = new();
    private readonly MissionSessionStore _sessions;
    /// <summary>
    /// By default, login returns session "s1" with display name "Ann".
    /// </summary>
    private readonly Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> _routes = new()
    {
        ["POST /api/auth/login"] = r => TestHandler.Json(HttpStatusCode.OK, """{"session_token":"s1","display_name":"Ann","use_platform_name":false}"""),
    };

    public MissionAccountServiceTests() =>
        _sessions = new MissionSessionStore(_temp.Logger(), new TestProtector(), _temp.Combine("mission-session.bin"), _temp.Combine("device-id"));

    public void Dispose() => _temp.Dispose();

    private (MissionAccountService Account, TestHandler Handler) Account()
    {
        var keys = new TesterKeyStore(_temp.Logger(), new TestProtector(), _temp.Combine("tester-key.bin"));
        keys.Save("tk-123");
        var handler = new TestHandler(r => _routes[$"{r.Method} {r.RequestUri!.AbsolutePath}"](r));
        var config = new LauncherConfig { MissionUrl = Url + "/" };
        return (new MissionAccountService(new MissionApiClient(BuildApiHttpFactory.Create(handler), config, _temp.Logger()), _sessions, keys, config, _temp.Logger()), handler);
    }

    /// <summary>
    /// Records each request as method, path and bearer token. A request with no Authorization
    /// header ends in a trailing space.
    /// </summary>
    private List<string> Calls(TestHandler handler) => handler.Requests.Select(r => $"{r.Method} {r.RequestUri!.AbsolutePath} {r.Headers.Authorization?.Parameter}").ToList();

    [Fact]
    public async Task SignInLogsInWithTheTesterKeyAndKeepsTheSessionForThatServer()
    {
        var (account, handler) = Account();

        await account.EnsureSignedInAsync(default);

        Assert.Equal(("Ann", "Signed in as Ann"), (account.Snapshot.DisplayName, account.Snapshot.StatusText));
        Assert.Contains("\"tester_key\":\"tk-123\"", handler.Bodies[0]);
        // The login body carries the store's device id, so device identity comes from the session
        // store and not from the service.
        Assert.Contains($"\"device_id\":\"{_sessions.GetOrCreateDeviceId()}\"", handler.Bodies[0]);
        // The config URL has a trailing slash, yet the session is found under the URL without it.
        // It is also not found for another server.
        Assert.True(_sessions.TryLoadSession(Url, out var token) && token == "s1");
        Assert.False(_sessions.TryLoadSession("https://other.test", out _));

        _routes["GET /api/me"] = r => TestHandler.Json(HttpStatusCode.OK, """{"display_name":"Ann"}""");
        var (again, handler2) = Account();
        await again.EnsureSignedInAsync(default);
        Assert.True(again.Snapshot.IsSignedIn);
        // The second instance reuses the saved "s1" session and only checks it with GET /api/me,
        // without logging in again.
        Assert.Equal(["GET /api/me s1"], Calls(handler2));
    }

    [Fact]
    public async Task DisplayNameChangeIsSavedAndShown()
    {
        _routes["PUT /api/me/display-name"] = r => TestHandler.Json(HttpStatusCode.OK, """{"display_name":"Bob","use_platform_name":false}""");
        var (account, handler) = Account();

        // A 25-character name is refused with no request sent. The call list shows only the
        // sign-in and the PUT.
        Assert.False((await account.ChangeDisplayNameAsync(new string('x', 25), default)).Succeeded);
        // The padded name reaches the server trimmed to "Bob", after a login made on demand.
        var result = await account.ChangeDisplayNameAsync("  Bob ", default);

        Assert.True(result.Succeeded);
        Assert.Equal("Bob", account.Snapshot.DisplayName);
        Assert.Equal(["POST /api/auth/login ", "PUT /api/me/display-name s1"], Calls(handler));
        Assert.Contains("\"display_name\":\"Bob\"", handler.Bodies[1]);
    }

    [Fact]
    public async Task LaunchCodeComesFromTheSignedInSession()
    {
        _routes["POST /api/auth/login-code"] = r => TestHandler.Json(HttpStatusCode.OK, """{"login_code":"C0DE"}""");
        var (account, handler) = Account();

        Assert.Equal(new MissionLaunchCode("C0DE", null), await account.GetLaunchLoginCodeAsync(default));
        Assert.Equal("POST /api/auth/login-code s1", Calls(handler)[^1]);
    }

    [Theory]
    [InlineData(1, "C0DE")]
    [InlineData(2, null)]
    public async Task An401LogsInAgainAndRetriesOnce(int rejections, string? expectedCode)
    {
        var logins = 0;
        _routes["POST /api/auth/login"] = r => TestHandler.Json(HttpStatusCode.OK, $$"""{"session_token":"s{{++logins}}"}""");
        // rejections counts down once per login-code call. With 1, the retry after a fresh login
        // ("s2") succeeds. With 2, the retry is also rejected and no third attempt follows, so the
        // call list is the same and the code is null.
        _routes["POST /api/auth/login-code"] = r => rejections-- > 0
            ? TestHandler.Json(HttpStatusCode.Unauthorized, """{"message":"expired"}""")
            : TestHandler.Json(HttpStatusCode.OK, """{"login_code":"C0DE"}""");
        var (account, handler) = Account();

        var code = await account.GetLaunchLoginCodeAsync(default);

        Assert.Equal(expectedCode, code.LoginCode);
        Assert.Equal(["POST /api/auth/login ", "POST /api/auth/login-code s1", "POST /api/auth/login ", "POST /api/auth/login-code s2"], Calls(handler));
        // The token from the re-login replaces the old one in the store in both cases.
        Assert.True(_sessions.TryLoadSession(Url, out var token) && token == "s2");
    }
}
