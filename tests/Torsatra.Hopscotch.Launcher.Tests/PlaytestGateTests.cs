/*
 * Tests for the playtest gate, which turns the server's status and access answers into a launch
 * decision. The outcome is one of: allow, ask for a key, block, force a launcher update, or allow
 * from a cached grace anchor when the server cannot be reached. Gate() builds a fake handler. The
 * status endpoint returns the given JSON, or 503 when status is null. Every other request is the
 * access check: it throws HttpRequestException when access is null and otherwise returns the given
 * code and JSON. The clock is fixed, so cache times and grace windows can be compared exactly.
 */
using System.Net;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;

namespace Torsatra.Hopscotch.Launcher.Tests;

public sealed class PlaytestGateTests : IDisposable
{
    /// <summary>
    /// Launcher version 1.2.0, compared against the server's minimum in the tests below.
    /// </summary>
    private static readonly SemVer Launcher = new(1, 2, 0);
    private readonly TempDir _temp = new();
    private readonly TestClock _clock = new(new DateTimeOffset(2026, 3, 2, 12, 0, 0, TimeSpan.Zero));
    private readonly AccessCache _cache;
    private readonly TesterKeyStore _keys;

    public PlaytestGateTests()
    {
        _cache = new AccessCache(new InstallStateStore(), _temp.Combine("access-cache.json"));
        _keys = new TesterKeyStore(_temp.Logger(), new TestProtector(), _temp.Combine("tester-key.bin"));
    }

    public void Dispose() => _temp.Dispose();

    private (PlaytestGate Gate, TestHandler Handler) Gate(string? status, HttpStatusCode accessCode, string? access)
    {
        var handler = new TestHandler(r => r.RequestUri!.AbsolutePath.EndsWith("/playtest/status")
            ? (status is null ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : TestHandler.Json(HttpStatusCode.OK, status))
            : (access is null ? throw new HttpRequestException("offline") : TestHandler.Json(accessCode, access)));
        var logger = _temp.Logger();
        return (new PlaytestGate(new PlaytestApiClient(BuildApiHttpFactory.Create(handler), logger), _cache, _keys, _clock, logger), handler);
    }

    [Fact]
    public async Task MissingKeyAsksForIt()
    {
        var (gate, handler) = Gate("""{"playtest_enabled":true,"download_enabled":false,"min_launcher_version":"1.0.0","message":"Wave 2 is live."}""", HttpStatusCode.OK, "{}");

        var outcome = await gate.EvaluateAsync(Launcher, default);

        Assert.Equal(GateDecision.RequireKey, outcome.Decision);
        // The gate's prompt comes first and the server's message is appended after it.
        Assert.Equal("Enter your tester key to continue. Wave 2 is live.", outcome.Message);
        Assert.Equal((false, true), (outcome.DownloadEnabled, outcome.PlaytestEnabled));
        // Without a stored key, only the status request is made and the access check is skipped.
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task AllowedKeyIsCachedAsTheGraceAnchor()
    {
        _keys.Save("tk-123");
        var (gate, handler) = Gate("{}", HttpStatusCode.OK, """{"allowed":true,"reason":"ok"}""");

        var outcome = await gate.EvaluateAsync(Launcher, default);

        Assert.Equal(GateDecision.Allow, outcome.Decision);
        Assert.Equal("Bearer tk-123", handler.Requests[1].Headers.Authorization?.ToString());
        // The stored grace anchor is the clock's current time at the moment of the allowed answer.
        Assert.Equal(_clock.UtcNow, (await _cache.LoadAsync(default))?.AllowedAtUtc);
    }

    [Fact]
    public async Task DenialClearsTheCacheAndCarriesTheReason()
    {
        _keys.Save("tk-123");
        await _cache.SaveSuccessAsync(_clock.UtcNow.AddHours(-1), default);
        // The status call fails with 503, yet the gate still runs the access check. A 403 denial
        // both blocks and clears the cached anchor.
        var (gate, _) = Gate(null, HttpStatusCode.Forbidden, """{"allowed":false,"reason":"revoked"}""");

        var outcome = await gate.EvaluateAsync(Launcher, default);

        Assert.Equal((GateDecision.Block, AccessReason.Revoked), (outcome.Decision, outcome.Reason));
        Assert.Null(await _cache.LoadAsync(default));
    }

    [Theory]
    [InlineData(72, GateDecision.AllowFromGrace)]
    [InlineData(73, GateDecision.Block)]
    public async Task NoAnswerFallsBackOnTheGraceWindow(int hoursSinceAllowed, GateDecision expected)
    {
        _keys.Save("tk-123");
        // The boundary is inclusive: exactly 72 hours since the last allow is still within grace,
        // and 73 is not.
        await _cache.SaveSuccessAsync(_clock.UtcNow.AddHours(-hoursSinceAllowed), default);
        var (gate, _) = Gate(null, HttpStatusCode.OK, null);

        var outcome = await gate.EvaluateAsync(Launcher, default);

        Assert.Equal(expected, outcome.Decision);
        Assert.Null(outcome.Reason);
        // With no server answer there is no reason to report and the playtest flag is unknown, so
        // both are null.
        Assert.Null(outcome.PlaytestEnabled);
    }

    [Fact]
    public async Task LauncherBelowTheMinimumMustUpdateEvenWithoutAKey()
    {
        // Versions compare numerically: 1.2.0 is below 1.10.0 because 2 is less than 10. The
        // update is required before any key is checked, so only one request is made.
        var (gate, handler) = Gate("""{"min_launcher_version":"1.10.0"}""", HttpStatusCode.OK, "{}");

        var outcome = await gate.EvaluateAsync(Launcher, default);

        Assert.Equal(GateDecision.RequireLauncherUpdate, outcome.Decision);
        Assert.Contains("1.10.0", outcome.Message);
        Assert.Single(handler.Requests);
    }
}
