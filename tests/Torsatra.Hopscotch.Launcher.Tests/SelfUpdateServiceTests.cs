/*
 * Exercises the launcher's self-update flow against a fake HTTP handler that serves a JSON
 * manifest and a fixed bundle, a launcher stub that records installer starts, and a settable
 * clock. Each test adjusts the mutable fields (manifest text, HTTP statuses, game-running flag)
 * and then builds a fresh service with Service(). The shared temp directory holds the key file,
 * the update folder and the attempt marker, so state written by one Run is visible to the next Run
 * within the same test. The outcomes checked are the installer start, the marker write,
 * suppression and the failure kinds.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;
using Kind = Torsatra.Hopscotch.Launcher.Core.Models.SelfUpdateOutcomeKind;

namespace Torsatra.Hopscotch.Launcher.Tests;

public sealed class SelfUpdateServiceTests : IDisposable
{
    private static readonly byte[] Zip = Encoding.UTF8.GetBytes("launcher bundle zip");
    /// <summary>
    /// Lower-case hex SHA-256 of Zip, used as the manifest's default hash so the downloaded bytes
    /// verify.
    /// </summary>
    private static readonly string Sha = Convert.ToHexStringLower(SHA256.HashData(Zip));

    private sealed class RecordingLauncher : IInstallerLauncher
    {
        public List<(string Path, string Args)> Started { get; } = [];
        public void Start(string installerPath, string arguments) => Started.Add((installerPath, arguments));
    }

    private readonly TempDir _temp = new();
    private readonly RecordingLauncher _launcher = new();
    private readonly TestClock _clock = new(new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero));
    private string _manifest = Manifest();
    private HttpStatusCode _manifestStatus = HttpStatusCode.OK, _zipStatus = HttpStatusCode.OK;
    private bool _gameRunning;
    private TestHandler? _handler;

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// The $$ raw string keeps single braces literal for the JSON. url is spliced in unquoted, so
    /// callers pass an already quoted JSON string, and null becomes JSON null. extra is appended
    /// just before the closing brace to add fields.
    /// </summary>
    private static string Manifest(string version = "1.1.0", string? url = "\"/dl/launcher.zip\"", string extra = "", string? sha = null) =>
        $$"""{"available":true,"version":"{{version}}","sha256":"{{sha ?? Sha}}","size_bytes":{{Zip.Length}},"download_url":{{url ?? "null"}}{{extra}}}""";

    private SelfUpdateService Service()
    {
        // The lambda reads the fields at request time. Only the manifest path returns JSON; every
        // other path serves Zip with _zipStatus.
        _handler = new TestHandler(r => r.RequestUri!.AbsolutePath == "/api/launcher/manifest"
            ? TestHandler.Json(_manifestStatus, _manifest)
            : new HttpResponseMessage(_zipStatus) { Content = new ByteArrayContent(Zip) });
        var http = BuildApiHttpFactory.Create(_handler);
        var log = _temp.Logger();
        var keys = new TesterKeyStore(log, new TestProtector(), _temp.Combine("key.bin"));
        // Stored key that the manifest request must carry as "Bearer tk-1".
        keys.Save("tk-1");
        // The current version is 1.0.0, so the default manifest's 1.1.0 counts as newer. The
        // game-running check reads _gameRunning on each call.
        return new SelfUpdateService(http, keys, new BuildDownloadService(http, log), _launcher, _clock, log, new InstallStateStore(),
            SemVer.Parse("1.0.0"), _temp.Combine("update"), _temp.Combine("marker.json"), () => _gameRunning, SelfUpdateProfile.MacOS);
    }

    private Task<SelfUpdateOutcome> Run(bool user = false, CancellationToken token = default) =>
        Service().UpdateIfAvailableAsync(user, null, token);

    [Fact]
    public async Task NewerLauncherIsDownloadedVerifiedAndItsInstallerStarted()
    {
        ReleaseInfo? found = null;
        // The last argument receives the release that was found before the install proceeds.
        var outcome = await Service().UpdateIfAvailableAsync(false, null, CancellationToken.None, r => found = r);

        Assert.True(outcome.InstallerStarted);
        Assert.Equal("1.1.0", found!.Version.ToString());
        var manifestRequest = _handler!.Requests[0];
        // Requests[0] is the manifest call and Requests[1] is the bundle download, which is
        // resolved against the relative download_url.
        Assert.Equal("?platform=" + LauncherPlatforms.MacOS, manifestRequest.RequestUri!.Query);
        Assert.Equal("Bearer tk-1", manifestRequest.Headers.Authorization!.ToString());
        Assert.Equal("/dl/launcher.zip", _handler.Requests[1].RequestUri!.AbsolutePath);
        var (path, args) = Assert.Single(_launcher.Started);
        Assert.Equal(_temp.Combine("update", SelfUpdateProfile.MacOS.InstallerFileName), path);
        Assert.Equal("", args);
        Assert.Equal(Zip, File.ReadAllBytes(path));
        // The marker records the version and the clock time of the attempt, and the retry window
        // is measured from that marker.
        var marker = await new InstallStateStore().ReadAsync<SelfUpdateMarker>(_temp.Combine("marker.json"), CancellationToken.None);
        Assert.Equal(("1.1.0", _clock.UtcNow), (marker!.Version, marker.AttemptedAtUtc));
    }

    [Fact]
    public async Task AutomaticRetryOfTheSameVersionIsSuppressedForADay()
    {
        // The first run writes the 1.1.0 marker. The second automatic run is suppressed, while a
        // user-initiated run is not. After the clock moves a full RetryWindow, automatic runs
        // start again. A different version is not suppressed even a minute after an attempt. That
        // gives 4 starts in total.
        await Run();
        Assert.Equal(Kind.Suppressed, (await Run()).Kind);
        Assert.Equal(Kind.InstallerStarted, (await Run(user: true)).Kind);
        _clock.UtcNow += SelfUpdateService.RetryWindow;
        Assert.Equal(Kind.InstallerStarted, (await Run()).Kind);
        _manifest = Manifest("1.2.0");
        _clock.UtcNow += TimeSpan.FromMinutes(1);
        Assert.Equal(Kind.InstallerStarted, (await Run()).Kind);
        Assert.Equal(4, _launcher.Started.Count);
    }

    [Theory]
    [InlineData("""{"available":false}""", Kind.UpToDate)]
    [InlineData("""{"available":true,"version":"1.0.0"}""", Kind.UpToDate)]
    [InlineData("""{"available":true,"version":"latest"}""", Kind.CheckFailed)]
    [InlineData("{ not json", Kind.CheckFailed)]
    public async Task ManifestWithNothingNewerOrUnreadableStartsNothing(string manifest, Kind kind)
    {
        _manifest = manifest;
        // The second case shows that an equal version counts as UpToDate, while a non-SemVer
        // version counts as CheckFailed rather than UpToDate.
        Assert.Equal(kind, (await Run(user: true)).Kind);
        Assert.Empty(_launcher.Started);
    }

    [Fact]
    public async Task UnreachableManifestIsCheckFailed()
    {
        _manifestStatus = HttpStatusCode.BadGateway;
        var service = Service();
        Assert.Equal(Kind.CheckFailed, (await service.UpdateIfAvailableAsync(true, null, CancellationToken.None)).Kind);
        // With the same failure, the check-only API returns null instead of an outcome kind.
        Assert.Null(await service.CheckForUpdateAsync(true, CancellationToken.None));
    }

    [Theory]
    [InlineData(",\"download_enabled\":false", "\"/dl/launcher.zip\"")]
    [InlineData("", null)]
    public async Task DownloadsOffOrNoUrlIsDownloadUnavailable(string extra, string? url)
    {
        _manifest = Manifest(url: url, extra: extra);
        Assert.Equal(Kind.DownloadUnavailable, (await Run()).Kind);
        // Only the manifest request was made, so no download was attempted.
        Assert.Single(_handler!.Requests);
    }

    [Fact]
    public async Task RunningGameRefusesTheUpdate()
    {
        _gameRunning = true;
        Assert.Equal(Kind.GameRunning, (await Run()).Kind);
        // The manifest was still fetched, but the refusal happens before any download.
        Assert.Single(_handler!.Requests);
        Assert.Empty(_launcher.Started);
    }

    [Theory]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000")]
    [InlineData("")]
    public async Task WrongOrMissingHashIsVerificationFailedAndNothingStarts(string sha)
    {
        _manifest = Manifest(sha: sha);
        Assert.Equal(Kind.VerificationFailed, (await Run()).Kind);
        Assert.Empty(_launcher.Started);
        // No marker is written after a failed verification, so the next automatic run is not
        // suppressed.
        Assert.False(File.Exists(_temp.Combine("marker.json")));
    }

    [Fact]
    public async Task FailedDownloadIsFailed()
    {
        _zipStatus = HttpStatusCode.NotFound;
        Assert.Equal(Kind.Failed, (await Run()).Kind);
        Assert.Empty(_launcher.Started);
    }

    [Fact]
    public async Task CancelledUpdateIsCancelled()
    {
        Assert.Equal(Kind.Cancelled, (await Run(token: new CancellationToken(true))).Kind);
        Assert.Empty(_launcher.Started);
    }

    [Theory]
    [InlineData(ProgressPhase.CheckingUpdates, 0, 0, 0)]
    [InlineData(ProgressPhase.Downloading, 50, 100, 45)]
    [InlineData(ProgressPhase.Downloading, 150, 100, 90)]
    [InlineData(ProgressPhase.Verifying, 0, 0, 90)]
    public void OverallPercentSpansDownloadThenVerify(ProgressPhase phase, long done, long total, double percent) =>
        Assert.Equal(percent, SelfUpdateService.OverallPercent(new ProgressReport(phase, done, total, 0, null, null)));
}
