/*
 * Drives InstallOrchestrator end to end on a temp install root. It covers install, update, a
 * resumed download and swap, verify and repair, uninstall, play and the access gate, plus the zip
 * extractor's path checks. The Rig wires the real services to one TestHandler, whose Respond
 * routes requests by URL path. The Rig itself stands in for the game launcher, process probe,
 * shortcut service and progress sink. A test flips its public fields (build version, hash, size,
 * gate answer, running game, crash step), then checks the files on disk and the next action
 * Evaluate offers.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Game;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;
using Torsatra.Hopscotch.Launcher.Mac.ViewModels;

namespace Torsatra.Hopscotch.Launcher.Tests;

public sealed class InstallOrchestratorTests
{
    /// <summary>The program's install pipeline on a temp install root, with the Build API and mission server answered here.</summary>
    private sealed class Rig : IDisposable, IGameLauncher, IProcessProbe, IShortcutService, IProgress<ProgressReport>
    {
        /// <summary>
        /// Holds every file the rig makes; Dispose deletes it.
        /// </summary>
        public readonly TempDir Dir = new();
        public readonly TestHandler Http;
        public readonly TesterKeyStore Keys;
        public readonly InstallOrchestrator Orch;
        public readonly MissionAccountService Mission;
        /// <summary>
        /// The zip that both the build lookup and the download describe; SetBuild replaces it.
        /// </summary>
        public byte[] Zip = [];
        public string Version = "", Status = "{}";
        /// <summary>
        /// When set, these override the advertised hash and size; null means those of the current
        /// Zip.
        /// </summary>
        public string? Sha;
        public long? Size;
        /// <summary>
        /// Allowed answers the playtest access check and MissionUp the mission login. Running is
        /// what both process-probe methods report.
        /// </summary>
        public bool Allowed = true, MissionUp = true, Running;
        /// <summary>
        /// When set, replaces the whole build-lookup answer.
        /// </summary>
        public Func<HttpResponseMessage>? Build;
        /// <summary>
        /// The swap step at which the swapper's hook throws an IOException, cutting an install off
        /// partway.
        /// </summary>
        public SwapStep? CrashAt;
        /// <summary>
        /// Called for each progress report; a test uses it to cancel mid-download.
        /// </summary>
        public Action<ProgressReport>? OnProgress;
        /// <summary>
        /// Launched gets one entry per LaunchAsync call, as path, space, arguments. Shortcuts gets
        /// each path given to CreateGameShortcuts.
        /// </summary>
        public List<string> Launched = [], Shortcuts = [];

        public Rig()
        {
            // Gives the server a 1.0.0 build before any request can ask for one.
            SetBuild("1.0.0");
            Http = new TestHandler(Respond);
            var http = new HttpClient(Http);
            var log = Dir.Logger();
            var store = new InstallStateStore();
            Keys = new TesterKeyStore(log, new TestProtector(), Dir.Combine("key.bin"));
            // A key is saved up front, so lookups and logins carry it unless a test clears it.
            Keys.Save("tester-1");
            // These launch arguments are the ones Play passes on.
            var config = new LauncherConfig { MissionUrl = "http://mission.test", LaunchArguments = "-windowed" };
            var manifests = new ManifestService();
            var gate = new PlaytestGate(new PlaytestApiClient(http, log), new AccessCache(store, Dir.Combine("access.json")), Keys, new TestClock(DateTimeOffset.UtcNow), log);
            var mission = Mission = new MissionAccountService(new MissionApiClient(http, config, log),
                new MissionSessionStore(log, new TestProtector(), Dir.Combine("session.bin"), Dir.Combine("device")), Keys, config, log);
            // StepHook runs at each swap step and throws only at CrashAt.
            var swapper = new InstallSwapper(new PhysicalFileSystem(), this, manifests, store, log,
                new SwapOptions { StepHook = step => { if (step == CrashAt) throw new IOException("crash"); } });
            // The rig goes in as launcher, probe, shortcut service and progress sink. The
            // launcher's own version is 1.0.0, which a status asking for 9.0.0 is above.
            Orch = new InstallOrchestrator(new BuildApiReleaseSource(http, Keys, log, LauncherPlatforms.MacOS), new BuildDownloadService(http, log),
                new SafeZipExtractor(), manifests, swapper, this, this, this, gate, store, config, log, new TestClock(DateTimeOffset.UtcNow),
                new SemVer(1, 0, 0), Root, Saves, null, mission);
        }

        public string Root => Dir.Combine("install");
        public string Saves => Dir.Combine("saves");
        /// <summary>
        /// DiscoverGameExe returns the .app folder, so App, not Exe, is the path that is launched
        /// and given shortcuts.
        /// </summary>
        public string App => Path.Combine(Root, "current", "Hopscotch.app");
        public string Exe => Path.Combine(App, "Contents", "MacOS", "Hopscotch");
        public string Data => Path.Combine(App, "Contents", "data.bin");

        /// <summary>
        /// Builds a three-entry app bundle in memory. The executable's text names the version, so a
        /// test can tell builds apart by reading it.
        /// </summary>
        public void SetBuild(string version)
        {
            Version = version;
            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                var exe = zip.CreateEntry("Hopscotch.app/Contents/MacOS/Hopscotch");
                // The high 16 bits of ExternalAttributes carry a Unix mode; this one makes an
                // executable regular file, as the install test checks.
                exe.ExternalAttributes = unchecked((int)0x81ED0000);
                using (var w = new StreamWriter(exe.Open())) w.Write("game " + version);
                var link = zip.CreateEntry("Hopscotch.app/Contents/Current");
                // This mode marks a symlink, whose body is its target, so Current extracts as a
                // link to MacOS.
                link.ExternalAttributes = unchecked((int)0xA1FF0000);
                using (var w = new StreamWriter(link.Open())) w.Write("MacOS");
                // Seeded random bytes, stored uncompressed, give every build the same data file
                // and keep the zip over 150 KB.
                var data = new byte[150_000];
                new Random(1).NextBytes(data);
                using (var s = zip.CreateEntry("Hopscotch.app/Contents/data.bin", CompressionLevel.NoCompression).Open()) s.Write(data);
            }

            Zip = stream.ToArray();
        }

        /// <summary>
        /// Routes by the end of the path; any other path is the zip download.
        /// </summary>
        private HttpResponseMessage Respond(HttpRequestMessage request)
        {
            var path = request.RequestUri!.AbsolutePath;
            // By default the answer advertises the current Zip with its real SHA-256 and length.
            if (path.EndsWith("/build"))
                return Build?.Invoke() ?? TestHandler.Json(HttpStatusCode.OK,
                    $$"""{"version":"{{Version}}","sha256":"{{Sha ?? Convert.ToHexStringLower(SHA256.HashData(Zip))}}","size_bytes":{{Size ?? Zip.Length}},"download_url":"http://build.test/files/game.zip"}""");
            if (path.EndsWith("playtest/status")) return TestHandler.Json(HttpStatusCode.OK, Status);
            if (path.EndsWith("playtest/access"))
                return Allowed ? TestHandler.Json(HttpStatusCode.OK, """{"allowed":true}""") : TestHandler.Json(HttpStatusCode.Forbidden, """{"allowed":false,"reason":"revoked"}""");
            if (path.EndsWith("auth/login"))
                return MissionUp ? TestHandler.Json(HttpStatusCode.OK, """{"session_token":"tok","display_name":"Ann"}""") : new(HttpStatusCode.ServiceUnavailable);
            if (path.EndsWith("auth/login-code")) return TestHandler.Json(HttpStatusCode.OK, """{"login_code":"CODE1"}""");
            // A Range request gets the rest of the zip from its start offset with 206. For
            // example, From 65536 returns Zip[65536..]; no Range returns all of it with 200.
            long from = request.Headers.Range?.Ranges.First().From ?? 0;
            return new(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new ByteArrayContent(Zip[(int)from..]) };
        }

        /// <summary>
        /// Passes the rig as the progress sink, so OnProgress sees each report.
        /// </summary>
        public Task<InstallOutcome> Install(CancellationToken ct = default) => Orch.InstallOrUpdateAsync(this, ct);
        public Task<EvaluateOutcome> Evaluate() => Orch.EvaluateAsync(default);
        public void Report(ProgressReport value) => OnProgress?.Invoke(value);

        /// <summary>
        /// Reports Found only when the folder holds exactly one .app, and returns that .app path as
        /// the executable.
        /// </summary>
        public ExeDiscoveryResult DiscoverGameExe(string gameDirectory, string preferredRelativePath)
        {
            var apps = Directory.GetDirectories(gameDirectory, "*.app");
            return apps.Length == 1 ? new(ExeDiscoveryStatus.Found, apps[0], Path.GetFileName(apps[0]), apps) : new(ExeDiscoveryStatus.NotFound, null, null, apps);
        }

        /// <summary>
        /// Records the launch and returns a fixed process id, 4242, which the Play test checks.
        /// </summary>
        public Task<int> LaunchAsync(string gameExePath, string arguments, CancellationToken cancellationToken)
        {
            Launched.Add(gameExePath + " " + arguments);
            return Task.FromResult(4242);
        }

        public Task<GameSession> StartAsync(string gameExePath, string arguments, CancellationToken cancellationToken) => throw new NotSupportedException();
        public bool IsRunning(int processId) => Running;
        public bool IsAnythingRunningUnder(string directory, string? primaryExePath) => Running;
        public Task WaitForExitAsync(int processId, CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Adds one entry per create, so two installs leave two entries.
        /// </summary>
        public void CreateGameShortcuts(string gameExePath, bool desktop, bool startMenu) => Shortcuts.Add(gameExePath);
        public void RemoveGameShortcuts() => Shortcuts.Clear();
        public bool ShortcutsExist() => Shortcuts.Count > 0;
        public void Dispose() => Dir.Dispose();
    }

    [Fact]
    public async Task Install_puts_the_build_in_current_with_its_manifest_and_a_shortcut()
    {
        using var r = new Rig();
        // Before anything is installed, Evaluate offers Install.
        Assert.Equal(LauncherAction.Install, (await r.Evaluate()).Action);

        var outcome = await r.Install();

        Assert.Equal((InstallOutcomeKind.Completed, "1.0.0"), (outcome.Kind, outcome.InstalledVersion));
        Assert.Equal("game 1.0.0", File.ReadAllText(r.Exe));
        // Unix file modes aren't checked on Windows.
        Assert.True(OperatingSystem.IsWindows() || File.GetUnixFileMode(r.Exe).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal("MacOS", new FileInfo(Path.Combine(r.App, "Contents", "Current")).LinkTarget);
        var manifest = await new ManifestService().LoadAsync(Path.Combine(r.Root, "current", ".hopscotch", "manifest.json"), default);
        // The manifest names the .app as the game path and counts 2 files, though the zip holds
        // three entries.
        Assert.Equal(("Hopscotch.app", 2), (manifest!.GameExeRelativePath, manifest.FileCount));
        Assert.Equal([r.App], r.Shortcuts);
        // The downloaded zip doesn't remain in the downloads folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(r.Root, ".hopscotch", "downloads")));
        Assert.Equal(new EvaluateOutcome(LauncherAction.Play, IsInstalled: true), await r.Evaluate());
    }

    [Fact]
    public async Task Update_replaces_the_installed_build_and_refreshes_the_shortcut()
    {
        using var r = new Rig();
        await r.Install();
        r.SetBuild("1.1.0");
        Assert.Equal(LauncherAction.Update, (await r.Evaluate()).Action);

        Assert.Equal("1.1.0", (await r.Install()).InstalledVersion);

        Assert.Equal("game 1.1.0", File.ReadAllText(r.Exe));
        // One shortcut entry per install: the first install and this one.
        Assert.Equal([r.App, r.App], r.Shortcuts);
        // No .backup folder remains once the swap completes.
        Assert.False(Directory.Exists(Path.Combine(r.Root, ".backup")));
        Assert.Equal(LauncherAction.Play, (await r.Evaluate()).Action);
    }

    [Fact]
    public async Task Cancelled_download_is_offered_for_resume_and_resumes_with_a_range()
    {
        using var r = new Rig();
        using var cts = new CancellationTokenSource();
        // Cancels on the first Downloading report. The later Range check shows part of the zip was
        // kept.
        r.OnProgress = p => { if (p.Phase == ProgressPhase.Downloading) cts.Cancel(); };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => r.Install(cts.Token));
        Assert.Equal(LauncherAction.ResumeDownload, (await r.Evaluate()).Action);
        r.OnProgress = null;

        Assert.Equal(InstallOutcomeKind.Completed, (await r.Install()).Kind);

        // The second run asked from a nonzero offset, so it reused what the first had fetched.
        Assert.Contains(r.Http.Requests, q => q.Headers.Range?.Ranges.First().From > 0);
        Assert.Equal("game 1.0.0", File.ReadAllText(r.Exe));
    }

    [Fact]
    public async Task Interrupted_swap_is_offered_for_resume_and_recovered()
    {
        using var r = new Rig();
        await r.Install();
        r.SetBuild("1.1.0");
        // The 1.1.0 swap throws at the AfterRetireCurrentMove step.
        r.CrashAt = SwapStep.AfterRetireCurrentMove;
        await Assert.ThrowsAsync<IOException>(() => r.Install());
        // Evaluate sees the unfinished swap and offers to resume it.
        Assert.Equal(LauncherAction.ResumeInstall, (await r.Evaluate()).Action);
        r.CrashAt = null;

        // With the hook off, the next install finishes the update to 1.1.0.
        Assert.Equal("1.1.0", (await r.Install()).InstalledVersion);

        Assert.Equal("game 1.1.0", File.ReadAllText(r.Exe));
        Assert.Equal(LauncherAction.Play, (await r.Evaluate()).Action);
    }

    [Fact]
    public async Task Verify_finds_missing_and_modified_files_and_repair_restores_them()
    {
        using var r = new Rig();
        await r.Install();
        // One file is gone and one has a byte appended; the verify step reports them in separate
        // lists.
        File.Delete(r.Exe);
        File.AppendAllText(r.Data, "x");

        var verify = await r.Orch.VerifyAsync(r, default);

        // Paths come back relative to current, with the platform's separator.
        Assert.Equal([Path.Combine("Hopscotch.app", "Contents", "MacOS", "Hopscotch")], verify.Missing);
        Assert.Equal([Path.Combine("Hopscotch.app", "Contents", "data.bin")], verify.Modified);
        // A damaged install makes Evaluate offer Repair, and an install restores it.
        Assert.Equal(LauncherAction.Repair, (await r.Evaluate()).Action);
        Assert.Equal(InstallOutcomeKind.Completed, (await r.Install()).Kind);
        Assert.Equal(LauncherAction.Play, (await r.Evaluate()).Action);
        Assert.True((await r.Orch.VerifyAsync(r, default)).IsHealthy);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Uninstall_removes_the_install_and_shortcuts_and_saves_only_when_asked(bool deleteSaves)
    {
        using var r = new Rig();
        await r.Install();
        Directory.CreateDirectory(r.Saves);
        File.WriteAllText(Path.Combine(r.Saves, "slot1.sav"), "save");

        Assert.Equal(UninstallOutcomeKind.Completed, (await r.Orch.UninstallAsync(deleteSaves, default)).Kind);

        // The install root itself stays, but it is empty.
        Assert.Empty(Directory.GetFileSystemEntries(r.Root));
        Assert.Empty(r.Shortcuts);
        // Saves survive unless deleteSaves was set.
        Assert.Equal(!deleteSaves, Directory.Exists(r.Saves));
        Assert.Equal(LauncherAction.Install, (await r.Evaluate()).Action);
    }

    [Fact]
    public async Task Uninstall_refused_while_the_game_runs_stays_on_the_main_window_as_an_error()
    {
        using var r = new Rig();
        await r.Install();
        // Both probe methods now report the game as running.
        r.Running = true;
        var log = r.Dir.Logger();
        var game = new MacGameLauncher(log, new ProcessRunner(), new InstallStateStore(), Path.Combine(r.Root, ".hopscotch", "state.json"));
        // The view model turns the orchestrator's refusal into an error status; the await doesn't
        // throw.
        var main = new MainViewModel(r.Orch, new LauncherConfig(), r.Keys, r.Mission, null!, game, r, new MacPlayerData(log), log);

        await main.UninstallAsync(deleteSaves: false);

        Assert.Equal(("Close the game before uninstalling it, then try again.", true), (main.StatusText, main.IsStatusError));
        // Nothing was removed.
        Assert.True(File.Exists(r.Exe));
    }

    [Theory]
    [InlineData(true, " -windowed --login-code CODE1")]
    [InlineData(false, " -windowed")]
    public async Task Play_starts_the_game_with_the_login_code_when_one_can_be_had(bool missionUp, string arguments)
    {
        // With the mission server down, Play still launches, just without a login code.
        using var r = new Rig { MissionUp = missionUp };
        // Before an install there is no game to start.
        Assert.Equal(LaunchOutcomeKind.GameExeMissing, (await r.Orch.PlayAsync(default)).Kind);
        await r.Install();

        var launch = await r.Orch.PlayAsync(default);

        Assert.Equal((LaunchOutcomeKind.Launched, 4242), (launch.Kind, launch.ProcessId));
        // Launched joins path and arguments with a space, hence the leading space in each expected
        // string.
        Assert.Equal(r.App + arguments, Assert.Single(r.Launched));
    }

    [Fact]
    public async Task Gate_refusal_blocks_install_and_play()
    {
        using var r = new Rig();
        await r.Install();
        r.SetBuild("1.1.0");
        // A 1.1.0 build is on offer, but access is now refused.
        r.Allowed = false;

        var install = await r.Install();
        var play = await r.Orch.PlayAsync(default);

        Assert.Equal(InstallOutcomeKind.Blocked, install.Kind);
        // Play is blocked too, with the same message as the install.
        Assert.Equal((LaunchOutcomeKind.Blocked, GateDecision.Block, install.Message), (play.Kind, play.GateDecision, play.Message));
        Assert.StartsWith("Your tester access has been revoked", install.Message);
        // The blocked update leaves 1.0.0 installed.
        Assert.Equal("game 1.0.0", File.ReadAllText(r.Exe));
        Assert.Empty(r.Launched);
    }

    [Theory]
    [InlineData("no-key", LauncherAction.Error, "A tester key is required to check for a build.")]
    [InlineData("old-launcher", LauncherAction.Install, null)]
    [InlineData("offline", LauncherAction.Play, "Couldn't reach the build server.")]
    [InlineData("no-build", LauncherAction.Error, "No build is currently published for platform 'applsisgay'.")]
    public async Task Evaluate_reports_the_gate_and_a_failed_lookup(string setup, LauncherAction action, string? message)
    {
        using var r = new Rig();
        // Only the offline case installs first, so its failed lookup still ends at Play on the
        // installed build.
        if (setup == "offline") await r.Install();
        // With the key cleared and the server answering missing_key, Evaluate flags that a tester
        // key is required.
        if (setup == "no-key") r.Keys.Clear();
        // The launcher is 1.0.0, below this minimum, so an update is required. The build lookup
        // still succeeds, and Install is offered.
        if (setup == "old-launcher") r.Status = """{"min_launcher_version":"9.0.0"}""";
        r.Build = setup switch
        {
            "no-key" => () => TestHandler.Json(HttpStatusCode.Forbidden, """{"available":false,"reason":"missing_key"}"""),
            "offline" => () => new HttpResponseMessage(HttpStatusCode.BadGateway),
            "no-build" => () => TestHandler.Json(HttpStatusCode.NotFound, """{"available":false,"reason":"no_build"}"""),
            _ => null,
        };

        var e = await r.Evaluate();

        // Each flag is true only for its own setup.
        Assert.Equal((action, setup == "no-key", setup == "old-launcher", setup == "offline"), (e.Action, e.RequiresTesterKey, e.RequiresLauncherUpdate, e.IsOffline));
        // A null message skips this check, as for old-launcher.
        if (message is not null) Assert.Equal(message, e.Message);
    }

    [Theory]
    [InlineData("hash", InstallOutcomeKind.HashMismatch)]
    [InlineData("running", InstallOutcomeKind.GameRunning)]
    [InlineData("space", InstallOutcomeKind.InsufficientDiskSpace)]
    public async Task Install_refuses_a_damaged_download_a_running_game_and_a_full_disk(string fault, InstallOutcomeKind kind)
    {
        // One fault per case: a hash that can't match the zip, a running game, or a size of 2^60
        // bytes (1 EiB) that no disk holds.
        using var r = new Rig { Sha = fault == "hash" ? new string('0', 64) : null, Running = fault == "running", Size = fault == "space" ? 1L << 60 : null };

        Assert.Equal(kind, (await r.Install()).Kind);

        // No current folder is created in any case.
        Assert.False(Directory.Exists(Path.Combine(r.Root, "current")));
        // Only the hash case downloads the zip. A running game and a full disk stop the install
        // before any download.
        Assert.Equal(fault == "hash", r.Http.Requests.Any(q => q.RequestUri!.AbsolutePath.EndsWith("game.zip")));
        Assert.Equal(LauncherAction.Install, (await r.Evaluate()).Action);
        // A running game blocks uninstall too.
        if (fault == "running") Assert.Equal(UninstallOutcomeKind.GameRunning, (await r.Orch.UninstallAsync(true, default)).Kind);
    }

    [Theory]
    [InlineData("../evil.txt", null)]
    [InlineData("app/link", "../../evil.txt")]
    public async Task Extractor_refuses_entries_and_links_that_leave_the_destination(string name, string? link)
    {
        using var t = new TempDir();
        var zipPath = t.Combine("a.zip");
        // Writes a one-entry zip to disk: either its name climbs out, or it is a symlink (same
        // mode as in SetBuild) whose target does.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            var entry = zip.CreateEntry(name);
            if (link is not null) entry.ExternalAttributes = unchecked((int)0xA1FF0000);
            using var w = new StreamWriter(entry.Open());
            // A link entry's body is its target.
            w.Write(link ?? "x");
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => new SafeZipExtractor().ExtractAsync(zipPath, t.Combine("out"), new Progress<ProgressReport>(), default));
        // Nothing was written there before the refusal.
        Assert.False(File.Exists(t.Combine("evil.txt")));
    }
}
