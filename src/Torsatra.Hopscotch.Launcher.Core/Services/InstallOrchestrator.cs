/*
 * Runs the launcher's install, update, verify, uninstall and play actions over one install root.
 * Every action keeps its progress in the state file under the metadata folder. EvaluateAsync reads
 * that state, the swap journal and the playtest gate to choose which button to offer.
 * InstallOrUpdateAsync recovers an interrupted swap or downloads the archive, extracts it, stamps
 * the manifest and passes a journal to the swapper. FinishAsync then records the result.
 * VerifyAsync writes a verify result that EvaluateAsync later turns into Repair. PlayAsync asks
 * the gate again, finds the exe and passes an optional mission login code.
 */
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// The jobs behind the main window's buttons, over one install root: <c>current/</c> holds the game,
/// <c>.hopscotch/</c> the install state, the swap journal and the downloads. Install and play ask the
/// playtest gate first; an install downloads (resuming a partial file), extracts into staging, writes
/// the staged build's manifest and hands it to the swapper.
/// </summary>
public sealed class InstallOrchestrator : IInstallOrchestrator
{
    private readonly IReleaseSource _releaseSource;
    private readonly IDownloadService _downloadService;
    private readonly IArchiveExtractor _extractor;
    private readonly ManifestService _manifestService;
    private readonly IInstallSwapper _swapper;
    private readonly IGameLauncher _gameLauncher;
    private readonly IProcessProbe _processProbe;
    private readonly IShortcutService _shortcutService;
    private readonly PlaytestGate _gate;
    private readonly InstallStateStore _stateStore;
    private readonly LauncherConfig _config;
    private readonly FileLogger _logger;
    private readonly IClock _clock;
    private readonly SemVer _launcherVersion;
    private readonly string _installRoot;
    private readonly string _playerDataRoot;
    private readonly MissionAccountService _missionAccount;
    private readonly string _currentPath;
    private readonly string _stagingPath;
    private readonly string _metadataPath;
    private readonly string _statePath;
    private readonly string _journalPath;

    public InstallOrchestrator(
        IReleaseSource releaseSource,
        IDownloadService downloadService,
        IArchiveExtractor extractor,
        ManifestService manifestService,
        IInstallSwapper swapper,
        IGameLauncher gameLauncher,
        IProcessProbe processProbe,
        IShortcutService shortcutService,
        PlaytestGate gate,
        InstallStateStore stateStore,
        LauncherConfig config,
        FileLogger logger,
        IClock clock,
        SemVer launcherVersion,
        string installRoot,
        string playerDataRoot,
        Func<string, string>? mapStagingDirectory,
        MissionAccountService missionAccount)
    {
        _releaseSource = releaseSource;
        _downloadService = downloadService;
        _extractor = extractor;
        _manifestService = manifestService;
        _swapper = swapper;
        _gameLauncher = gameLauncher;
        _processProbe = processProbe;
        _shortcutService = shortcutService;
        _gate = gate;
        _stateStore = stateStore;
        _config = config;
        _logger = logger;
        _clock = clock;
        _launcherVersion = launcherVersion;
        // Made absolute so every path derived below, and the journal's InstallRoot, is absolute.
        _installRoot = Path.GetFullPath(installRoot);
        _playerDataRoot = playerDataRoot;
        _missionAccount = missionAccount;
        _currentPath = Path.Combine(_installRoot, InstallSwapper.CurrentDirectoryName);
        var staging = Path.Combine(_installRoot, InstallSwapper.StagingDirectoryName);
        // The delegate may move staging elsewhere. Because it can then sit outside the install
        // root, UninstallAsync deletes it separately.
        _stagingPath = mapStagingDirectory?.Invoke(staging) ?? staging;
        _metadataPath = Path.Combine(_installRoot, InstallSwapper.MetadataDirectoryName);
        _statePath = Path.Combine(_metadataPath, InstallSwapper.StateFileName);
        _journalPath = Path.Combine(_metadataPath, InstallSwapper.JournalFileName);
    }

    public async Task<EvaluateOutcome> EvaluateAsync(CancellationToken cancellationToken)
    {
        var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        bool installed = IsInstalled(state);
        // The gate is asked before anything else, so its message and its key and update flags ride
        // on every outcome returned below.
        var gate = await _gate.EvaluateAsync(_launcherVersion, cancellationToken).ConfigureAwait(false);
        var outcome = new EvaluateOutcome(
            LauncherAction.Play,
            Message: string.IsNullOrEmpty(gate.Message) ? null : gate.Message,
            IsInstalled: installed,
            RequiresTesterKey: gate.Decision == GateDecision.RequireKey,
            RequiresLauncherUpdate: gate.Decision == GateDecision.RequireLauncherUpdate);

        // Order matters: an unfinished swap outranks a pending download, which outranks a failed
        // verify. Only when none of these applies is the build server asked.
        if (File.Exists(_journalPath))
        {
            return outcome with { Action = LauncherAction.ResumeInstall };
        }

        if (state.PendingDownload is not null)
        {
            return outcome with { Action = LauncherAction.ResumeDownload };
        }

        // A failed verify only offers Repair on an install that is still present; otherwise the
        // normal lookup decides.
        if (installed && state.LastVerifyResult == VerifyResult.Failed)
        {
            return outcome with { Action = LauncherAction.Repair };
        }

        // Used when no build can be looked up: play what is installed, else report an error.
        var fallback = installed ? LauncherAction.Play : LauncherAction.Error;
        try
        {
            var latest = await _releaseSource.GetLatestAsync(_config.Channel, cancellationToken).ConfigureAwait(false);
            if (latest is null)
            {
                return outcome with { Action = fallback, Message = outcome.Message ?? "No build is available right now." };
            }

            // Any version difference, older or newer, offers Update. An unparsable or missing
            // installed version gives null, which never equals latest.Version, so it also offers
            // Update.
            var action = !installed ? LauncherAction.Install
                : SemVer.ParseOrNull(state.InstalledVersion) != latest.Version ? LauncherAction.Update
                : LauncherAction.Play;
            return outcome with { Action = action };
        }
        catch (ReleaseSourceException ex)
        {
            return outcome with { Action = fallback, Message = ex.Message };
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // HTTP and IO failures, and a TaskCanceledException the caller did not request (such
            // as an HttpClient timeout), mark the outcome offline. A requested cancellation
            // propagates.
            _logger.Warn("Couldn't look up the current build: " + ex.Message);
            return outcome with { Action = fallback, IsOffline = true, Message = outcome.Message ?? "Couldn't reach the build server." };
        }
    }

    public async Task<InstallOutcome> InstallOrUpdateAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken)
    {
        // Checked before any file is touched; Allow and AllowFromGrace are the only decisions that
        // proceed.
        var gate = await _gate.EvaluateAsync(_launcherVersion, cancellationToken).ConfigureAwait(false);
        if (!IsAllowed(gate))
        {
            return InstallOutcome.Blocked(gate.Message);
        }

        var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        bool wasInstalled = IsInstalled(state);
        // Both updating and recovery replace files under current/, so any process running from
        // there stops the install.
        if (_processProbe.IsAnythingRunningUnder(_currentPath, ExePath(state)))
        {
            return InstallOutcome.GameRunning();
        }

        // An existing journal means a swap was interrupted. Recovery is tried first, and any
        // result other than Unrecoverable ends this call without downloading.
        if (await _stateStore.ReadAsync<SwapJournal>(_journalPath, cancellationToken).ConfigureAwait(false) is { } journal)
        {
            var recovered = await _swapper.RecoverAsync(journal, progress, cancellationToken).ConfigureAwait(false);
            if (recovered != SwapOutcome.Unrecoverable)
            {
                return await FinishAsync(recovered, wasInstalled).ConfigureAwait(false);
            }

            // Nothing of the interrupted swap survived, so the build is installed afresh.
            _logger.Warn("The interrupted swap can't be recovered; installing the current build again.");
            // Deleting the journal keeps EvaluateAsync from offering ResumeInstall for a swap that
            // is gone.
            File.Delete(_journalPath);
        }

        var release = await _releaseSource.GetLatestAsync(_config.Channel, cancellationToken).ConfigureAwait(false);
        // A release without an asset chosen for this platform counts as no build.
        if (release?.SelectedAsset is not { } asset)
        {
            return InstallOutcome.Failed("No build is available right now. Try again later.");
        }

        string version = release.Version.ToString();
        string? expected = release.ExpectedSha256;
        // GetFileName drops any directory part of the asset name, so the archive lands directly in
        // the downloads folder.
        string zipPath = Path.Combine(_metadataPath, "downloads", Path.GetFileName(asset.Name));
        string partPath = BuildDownloadService.PartPath(zipPath);
        // A leftover part file counts as another build's when its path differs or its expected
        // hash differs, ignoring case.
        if (state.PendingDownload is { } stale && File.Exists(stale.PartPath)
            && (stale.PartPath != partPath || !string.Equals(stale.ExpectedSha256, expected, StringComparison.OrdinalIgnoreCase)))
        {
            // A part of another build can't be resumed into this one.
            File.Delete(stale.PartPath);
        }

        // A download finished before a cancelled extraction is kept and used again.
        bool downloaded = expected is not null && File.Exists(zipPath) && string.Equals(
            await HashUtil.ComputeSha256Async(zipPath, null, cancellationToken).ConfigureAwait(false), expected, StringComparison.OrdinalIgnoreCase);
        // Example: a 1,000 MB asset with 300 MB already in the part file needs 2,000 − 300 = 1,700
        // MB free. A finished, hash-matched archive counts in full, which leaves 1,000 MB for the
        // unpacked build.
        long bytesOnDisk = downloaded ? asset.Size : File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        // What is left to download, and at least as much again as the archive for the unpacked build.
        if (CheckFreeSpace(2 * asset.Size - bytesOnDisk) is { } noSpace)
        {
            return noSpace;
        }

        if (!downloaded)
        {
            // Written before the download starts, so an interrupted download shows as
            // ResumeDownload. An unknown size (0 or less) is stored as null and a missing hash as
            // an empty string.
            state.PendingDownload = new PendingDownload(asset.Id, asset.Name, version, expected ?? string.Empty, asset.Size > 0 ? asset.Size : null, partPath);
            state.InstallStartedUtc = _clock.UtcNow;
            await _stateStore.WriteAsync(state, _statePath, cancellationToken).ConfigureAwait(false);
            try
            {
                // Only a hash mismatch is handled here. Cancellation and other errors propagate
                // and leave PendingDownload recorded for the next attempt.
                await _downloadService.DownloadAsync(asset, zipPath, progress, cancellationToken).ConfigureAwait(false);
            }
            catch (DownloadHashMismatchException ex)
            {
                _logger.Error(ex.Message);
                state.PendingDownload = null;
                // CancellationToken.None makes sure the cleared state is still written on this
                // failure path.
                await _stateStore.WriteAsync(state, _statePath, CancellationToken.None).ConfigureAwait(false);
                return InstallOutcome.HashMismatch(ex.Message);
            }
        }

        // Leftovers of an earlier attempt go first.
        InstallSwapper.DeleteTreeSafely(_stagingPath);
        // The extractor fills staging and returns the manifest of the files it wrote; the lines
        // below add build details to it.
        var manifest = await _extractor.ExtractAsync(zipPath, _stagingPath, progress, cancellationToken).ConfigureAwait(false);
        // Looks for the exe in staging, given the relative path recorded for the current install.
        var game = _gameLauncher.DiscoverGameExe(_stagingPath, state.GameExeRelativePath ?? string.Empty);
        if (game.Status != ExeDiscoveryStatus.Found)
        {
            // Not fatal: the build is still installed, with an empty exe path, and PlayAsync later
            // reports GameExeMissing if the exe can't be found.
            _logger.Warn($"Build {version}: the game was not found unambiguously ({game.Status}).");
        }

        manifest.Channel = _config.Channel;
        manifest.Version = version;
        manifest.ReleaseTag = release.Tag;
        manifest.AssetId = asset.Id;
        manifest.AssetName = asset.Name;
        manifest.ZipSha256 = expected ?? string.Empty;
        manifest.GameExeRelativePath = game.Status == ExeDiscoveryStatus.Found ? game.RelativePath ?? string.Empty : string.Empty;
        // Saved inside staging so it moves with the tree into current/, where VerifyAsync loads it
        // from the same relative path.
        await _manifestService.SaveAsync(manifest, Path.Combine(_stagingPath, InstallSwapper.ManifestRelativePath), cancellationToken).ConfigureAwait(false);

        var swap = new SwapJournal
        {
            InstallRoot = _installRoot,
            StagingPath = _stagingPath,
            ToVersion = version,
            NewGameExeRelativePath = manifest.GameExeRelativePath,
            SourceZipPath = zipPath,
        };
        // The journal tells the swapper what to move in and which version and exe path to record.
        var outcome = await _swapper.SwapAsync(swap, progress, cancellationToken).ConfigureAwait(false);
        return await FinishAsync(outcome, wasInstalled).ConfigureAwait(false);
    }

    public async Task<VerifyOutcome> VerifyAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken)
    {
        var manifest = await _manifestService.LoadAsync(Path.Combine(_currentPath, InstallSwapper.ManifestRelativePath), cancellationToken).ConfigureAwait(false);
        // A missing manifest is reported as the manifest itself missing, which makes the outcome
        // unhealthy.
        var result = manifest is null
            ? new ManifestVerifyResult([InstallSwapper.ManifestRelativePath], [], [])
            : await _manifestService.VerifyDetailedAsync(manifest, _currentPath, quick: false, progress, cancellationToken).ConfigureAwait(false);
        var outcome = new VerifyOutcome(result.Missing, result.Modified, result.Extra);

        var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        state.LastVerifyUtc = _clock.UtcNow;
        // Extra files are counted and logged but don't make the install unhealthy.
        state.LastVerifyResult = outcome.IsHealthy ? VerifyResult.Ok : VerifyResult.Failed;
        await _stateStore.WriteAsync(state, _statePath, cancellationToken).ConfigureAwait(false);
        _logger.Info($"Verified the install: {outcome.Missing.Count} missing, {outcome.Modified.Count} modified, {outcome.Extra.Count} extra.");
        return outcome;
    }

    public async Task<UninstallOutcome> UninstallAsync(bool deleteSaves, CancellationToken cancellationToken)
    {
        var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        // Uninstalling with the game running under current/ is refused before anything is removed.
        if (_processProbe.IsAnythingRunningUnder(_currentPath, ExePath(state)))
        {
            return new UninstallOutcome(UninstallOutcomeKind.GameRunning, "Close the game before uninstalling it, then try again.");
        }

        _shortcutService.RemoveGameShortcuts();
        // The metadata folder holds the state file, the swap journal and the downloads, so no
        // resume or repair survives an uninstall.
        foreach (var tree in new[] { InstallSwapper.CurrentDirectoryName, InstallSwapper.BackupDirectoryName, InstallSwapper.TrashDirectoryName, InstallSwapper.MetadataDirectoryName })
        {
            InstallSwapper.DeleteTreeSafely(Path.Combine(_installRoot, tree));
        }

        InstallSwapper.DeleteTreeSafely(_stagingPath);
        if (deleteSaves)
        {
            // The player data root is deleted only when the caller asks for it.
            InstallSwapper.DeleteTreeSafely(_playerDataRoot);
        }

        _logger.Info($"Uninstalled the game from '{_installRoot}' (saves {(deleteSaves ? "deleted" : "kept")}).");
        return new UninstallOutcome(UninstallOutcomeKind.Completed,
            deleteSaves ? "The game and your saves were removed." : "The game was removed. Your saves were kept.");
    }

    public async Task<LaunchOutcome> PlayAsync(CancellationToken cancellationToken)
    {
        var gate = await _gate.EvaluateAsync(_launcherVersion, cancellationToken).ConfigureAwait(false);
        if (!IsAllowed(gate))
        {
            return new LaunchOutcome(LaunchOutcomeKind.Blocked, gate.Message, GateDecision: gate.Decision);
        }

        var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        // With no current/ folder there is nothing to discover, and the null result leads to
        // GameExeMissing.
        var game = Directory.Exists(_currentPath)
            ? _gameLauncher.DiscoverGameExe(_currentPath, state.GameExeRelativePath ?? string.Empty)
            : null;
        if (game is not { Status: ExeDiscoveryStatus.Found, ExePath: { } exePath })
        {
            return new LaunchOutcome(LaunchOutcomeKind.GameExeMissing, "The game wasn't found in the install folder. Install it again to fix this.");
        }

        string? loginCode = null;
        // The login code is optional: a null code or a failure is logged and the game starts
        // without one. Cancellation still propagates.
        try
        {
            var code = await _missionAccount.GetLaunchLoginCodeAsync(cancellationToken).ConfigureAwait(false);
            loginCode = code.LoginCode;
            if (loginCode is null)
            {
                _logger.Warn("Starting the game without a mission login code: " + code.Error);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Warn("Starting the game without a mission login code: " + ex.Message);
        }

        // Empty parts are dropped before joining. Example: LaunchArguments " -windowed " with code
        // "abc" gives "-windowed --login-code abc"; no arguments and no code give an empty string.
        var arguments = string.Join(' ', new[] { _config.LaunchArguments?.Trim(), loginCode is null ? null : "--login-code " + loginCode }
            .Where(part => !string.IsNullOrEmpty(part)));
        int processId = await _gameLauncher.LaunchAsync(exePath, arguments, cancellationToken).ConfigureAwait(false);
        _logger.Info($"Started the game (process {processId}).");
        return new LaunchOutcome(LaunchOutcomeKind.Launched, "Game started.", processId);
    }

    /// <summary>
    /// Maps a swap's end to the install's. A build newly in place clears an earlier failed verify and
    /// gets the game shortcuts: created on a first install, refreshed on an update when they exist.
    /// </summary>
    private async Task<InstallOutcome> FinishAsync(SwapOutcome outcome, bool wasInstalled)
    {
        _logger.Info($"Swap ended: {outcome}.");
        // Both a completed swap and a recovery with nothing to undo count as success; every other
        // result maps to a failed install outcome.
        if (outcome is not (SwapOutcome.Completed or SwapOutcome.NothingToRecover))
        {
            return outcome switch
            {
                SwapOutcome.GameRunning => InstallOutcome.GameRunning(),
                SwapOutcome.RestartRequired => InstallOutcome.RestartRequired(),
                SwapOutcome.InsufficientDiskSpace => InstallOutcome.InsufficientDiskSpace("Not enough free space to put the new build in place."),
                SwapOutcome.RolledBack => InstallOutcome.Failed("The update couldn't be finished, so the previous version was put back."),
                _ => InstallOutcome.Failed($"The new build couldn't be put in place ({outcome})."),
            };
        }

        // The state file is read again instead of reusing the caller's copy, so the version and
        // exe path below are what the file holds after the swap. CancellationToken.None lets this
        // bookkeeping finish once a swap has ended.
        var state = await ReadStateAsync(CancellationToken.None).ConfigureAwait(false);
        state.LastVerifyUtc = null;
        state.LastVerifyResult = null;
        await _stateStore.WriteAsync(state, _statePath, CancellationToken.None).ConfigureAwait(false);
        // A first install always creates shortcuts; an update only refreshes shortcuts that still
        // exist. No shortcuts are made when no exe path is recorded.
        if (ExePath(state) is { } exePath && (!wasInstalled || _shortcutService.ShortcutsExist()))
        {
            _shortcutService.CreateGameShortcuts(exePath, desktop: true, startMenu: true);
        }

        // Reports the version from the state file, or an empty string when none is recorded.
        return InstallOutcome.Completed(state.InstalledVersion ?? string.Empty);
    }

    /// <summary>
    /// Checks the install root's volume; space that can't be measured doesn't stop the install (as in
    /// the swapper).
    /// </summary>
    private InstallOutcome? CheckFreeSpace(long requiredBytes)
    {
        try
        {
            long available = new DriveInfo(PathHelper.VolumeOf(_installRoot)).AvailableFreeSpace;
            // Null means enough space is available; otherwise the outcome carries both the
            // required and the available byte counts.
            return available >= requiredBytes ? null : InstallOutcome.InsufficientDiskSpace(requiredBytes, available);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            _logger.Warn($"Could not determine free space on '{_installRoot}'; continuing: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// When the store gives null, a fresh empty state is used, which reads as not installed.
    /// </summary>
    private async Task<InstallState> ReadStateAsync(CancellationToken cancellationToken) =>
        await _stateStore.ReadAsync<InstallState>(_statePath, cancellationToken).ConfigureAwait(false) ?? new InstallState();

    /// <summary>
    /// Needs both a recorded version and an existing current/ folder, so a folder deleted by hand
    /// reads as not installed.
    /// </summary>
    private bool IsInstalled(InstallState state) => state.InstalledVersion is not null && Directory.Exists(_currentPath);

    private string? ExePath(InstallState state) =>
        string.IsNullOrEmpty(state.GameExeRelativePath) ? null : Path.Combine(_currentPath, state.GameExeRelativePath);

    private static bool IsAllowed(GateOutcome gate) => gate.Decision is GateDecision.Allow or GateDecision.AllowFromGrace;
}
