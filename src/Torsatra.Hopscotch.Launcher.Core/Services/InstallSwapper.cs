using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// Atomic swap of the install's <c>current</c> directory, journalled and recoverable.
/// </summary>
/// <remarks>
/// <para>The crash-safe ordering: stage into <c>.staging</c>; verify the staged build
/// against its own manifest; check no game process is running; journal the swap; move
/// <c>current</c> to <c>.backup</c>; move <c>.staging</c> to <c>current</c>; write state
/// atomically; only then delete the backup and the cached download.</para>
/// <para>The stage directories all live under the install root, so every step is a
/// same-volume directory rename. <see cref="RecoverAsync"/> treats the journalled phase
/// as a hint and re-derives progress from what is actually on disk, which is why
/// it is idempotent no matter where a previous attempt died.</para>
/// </remarks>
public sealed class InstallSwapper : IInstallSwapper
{
    /// <summary>Directory name under the install root the game is served from.</summary>
    public const string CurrentDirectoryName = "current";

    /// <summary>Hidden staging directory name.</summary>
    public const string StagingDirectoryName = ".staging";

    /// <summary>Hidden directory the old build is parked in while it is retired.</summary>
    public const string BackupDirectoryName = ".backup";

    /// <summary>Hidden directory old build trees live in once cleanup has run.</summary>
    public const string TrashDirectoryName = ".trash";

    /// <summary>Launcher metadata directory (holds the journal, state and manifest).</summary>
    public const string MetadataDirectoryName = ".hopscotch";

    /// <summary>Swap journal file name inside <see cref="MetadataDirectoryName"/>.</summary>
    public const string JournalFileName = "swap.journal.json";

    /// <summary>Install state file name inside <see cref="MetadataDirectoryName"/>.</summary>
    public const string StateFileName = "state.json";

    /// <summary>Build manifest file name inside <see cref="MetadataDirectoryName"/>.</summary>
    public const string ManifestFileName = "manifest.json";

    /// <summary>Build manifest path relative to a build tree root.</summary>
    public static readonly string ManifestRelativePath = Path.Combine(MetadataDirectoryName, ManifestFileName);

    private static readonly IProgress<ProgressReport> NullProgress = new Progress<ProgressReport>();

    private readonly IFileSystem _fileSystem;
    private readonly IProcessProbe _processProbe;
    private readonly IManifestService _manifestService;
    private readonly InstallStateStore _stateStore;
    private readonly FileLogger _logger;
    private readonly SwapOptions _options;

    public InstallSwapper(
        IFileSystem fileSystem,
        IProcessProbe processProbe,
        IManifestService manifestService,
        InstallStateStore stateStore,
        FileLogger logger,
        SwapOptions? options = null)
    {
        _fileSystem = fileSystem;
        _processProbe = processProbe;
        _manifestService = manifestService;
        _stateStore = stateStore;
        _logger = logger;
        // When no options are given, the defaults of SwapOptions apply.
        _options = options ?? new SwapOptions();
    }

    /// <inheritdoc />
    public async Task<SwapOutcome> SwapAsync(SwapJournal journal, IProgress<ProgressReport>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        SwapPaths paths = ResolvePaths(journal);

        // Everything that could abandon the attempt is checked before the first
        // filesystem mutation, while everything can still be abandoned. Once the first
        // journal entry is flushed, failures have to go through RecoverAsync instead.

        if (_processProbe.IsAnythingRunningUnder(paths.Current, null))
        {
            _logger.Warn($"Refusing to swap: something is running under '{paths.Current}'.");
            return SwapOutcome.GameRunning;
        }

        if (!_fileSystem.DirectoryExists(paths.Staging))
        {
            _logger.Error($"Refusing to swap: no staged build at '{paths.Staging}'.");
            return SwapOutcome.StagingMissing;
        }

        // The staged build is checked against the manifest it carries itself, under
        // .hopscotch/manifest.json inside staging.
        FileManifest? stagedManifest = await _manifestService
            .LoadAsync(Path.Combine(paths.Staging, ManifestRelativePath), cancellationToken)
            .ConfigureAwait(false);
        if (stagedManifest is null)
        {
            _logger.Error($"Refusing to swap: staged build at '{paths.Staging}' has no readable manifest.");
            return SwapOutcome.StagingUnverified;
        }

        // A Progress with no handler is passed when the caller gives none, so verification always
        // receives a non-null sink whose reports are dropped.
        IReadOnlyList<string> badEntries = await _manifestService
            .VerifyAsync(stagedManifest, paths.Staging, progress ?? NullProgress, cancellationToken)
            .ConfigureAwait(false);
        if (badEntries.Count > 0)
        {
            // Indexing is valid because the count is at least one here.
            _logger.Error($"Refusing to swap: staged build failed self-verification ({badEntries.Count} bad entries, first '{badEntries[0]}').");
            return SwapOutcome.StagingUnverified;
        }

        if (!HasEnoughFreeSpace(paths))
        {
            return SwapOutcome.InsufficientDiskSpace;
        }

        // From here on a crash must be recoverable, so the trash is swept first: if a
        // previous cleanup was interrupted, its half-deleted tree is removed now rather
        // than being mistaken for live state later.
        SweepTrash(paths);

        // Each field is filled in only when the caller left it unset, so a SwapId, start time,
        // version or exe path supplied by the caller is kept as is.
        journal.SwapId = journal.SwapId == Guid.Empty ? Guid.NewGuid() : journal.SwapId;
        journal.StartedUtc = journal.StartedUtc == default ? DateTimeOffset.UtcNow : journal.StartedUtc;
        journal.ToVersion ??= stagedManifest.Version;
        journal.NewGameExeRelativePath ??= stagedManifest.GameExeRelativePath;

        // The hook runs synchronously at each step boundary. An exception thrown from it
        // propagates out of the swap and leaves the journal at the last phase written.
        _options.StepHook?.Invoke(SwapStep.BeforeStageReadyJournal);
        // This is the first filesystem mutation of the swap; every check that returns a refusal
        // sits above it.
        await WriteJournalAsync(journal, SwapPhase.StageReady, paths).ConfigureAwait(false);
        _options.StepHook?.Invoke(SwapStep.AfterStageReadyJournal);

        Report(progress, $"Installing {journal.ToVersion}...");
        return await RunForwardAsync(journal, paths, SwapPhase.RetireCurrent, progress).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<SwapOutcome> RecoverAsync(SwapJournal journal, IProgress<ProgressReport>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        // Cancellation is observed only here. Once recovery starts acting, it runs to completion.
        cancellationToken.ThrowIfCancellationRequested();
        SwapPaths paths = ResolvePaths(journal);

        bool hasCurrent = _fileSystem.DirectoryExists(paths.Current);
        bool hasBackup = _fileSystem.DirectoryExists(paths.Backup);
        bool hasStaging = _fileSystem.DirectoryExists(paths.Staging);
        _logger.Info(
            $"Recovering swap {journal.SwapId:N} (journalled phase {journal.Phase}, a hint only); " +
            $"on disk: current={hasCurrent} backup={hasBackup} staging={hasStaging}.");

        // No filesystem mutation may run while a process is holding files inside the
        // install: a rename of an open file fails.
        if (_processProbe.IsAnythingRunningUnder(paths.Current, null))
        {
            _logger.Warn("Aborting recovery: something is running under the install directory.");
            return SwapOutcome.GameRunning;
        }

        Report(progress, "Finishing an interrupted update...");

        // These checks run in order, and the first match wins. The on-disk snapshot was taken
        // above, before the process probe.
        if (hasCurrent && hasBackup && !hasStaging)
        {
            // current was promoted, the old build is parked in .backup, and only
            // metadata or cleanup was left to do. With staging still there, current was never
            // retired and the .backup is one an earlier swap's cleanup left behind.
            return await RunForwardAsync(journal, paths, SwapPhase.CommitMetadata, progress).ConfigureAwait(false);
        }

        // RetireCurrent parks current in .backup first and then promotes staging, so no build is
        // lost.
        if (hasCurrent && hasStaging)
        {
            // The old build was never parked, so hand straight back to the forward
            // path which knows how to pick up from here.
            return await RunForwardAsync(journal, paths, SwapPhase.RetireCurrent, progress).ConfigureAwait(false);
        }

        if (hasCurrent)
        {
            // The swap finished and only the journal was left behind; the install is
            // already consistent.
            _logger.Info("Install is already fully swapped; clearing the journal.");
            ClearJournal(paths);
            return SwapOutcome.Completed;
        }

        if (hasStaging)
        {
            // Staging is ready but the final promote rename never happened. Finish it
            // rather than discarding a complete build.
            return await RunForwardAsync(journal, paths, SwapPhase.PromoteStaging, progress).ConfigureAwait(false);
        }

        if (hasBackup)
        {
            // Staging is gone and current is gone: every undo source except the backup
            // has been consumed, so the only safe recovery is to put the old build back.
            _logger.Warn("Staged build is gone; rolling back to the previous install.");
            if (!await TryMoveDirectoryAsync(paths.Backup, paths.Current).ConfigureAwait(false))
            {
                return SwapOutcome.RestartRequired;
            }

            ClearJournal(paths);
            return SwapOutcome.RolledBack;
        }

        // No install, no backup and no staged build survived; the journal is left in
        // place and a reinstall is needed.
        _logger.Error("Recovery found no install, no backup and no staged build; a reinstall is required.");
        // The journal is deliberately left in place here.
        return SwapOutcome.Unrecoverable;
    }

    /// <summary>
    /// Runs the remaining phases in order, recording each in the journal before acting
    /// on it. <paramref name="startPhase"/> lets <see cref="RecoverAsync"/> pick up
    /// mid-way when the filesystem already shows later renames having happened.
    /// </summary>
    private async Task<SwapOutcome> RunForwardAsync(
        SwapJournal journal, SwapPaths paths, SwapPhase startPhase, IProgress<ProgressReport>? progress)
    {
        // The retire step runs only when current exists, so a first install with no current goes
        // straight to promote. This method takes no cancellation token, and every write below uses
        // CancellationToken.None: once a rename may have happened, the sequence is driven to the
        // end rather than abandoned.
        if (startPhase <= SwapPhase.RetireCurrent && _fileSystem.DirectoryExists(paths.Current))
        {
            await WriteJournalAsync(journal, SwapPhase.RetireCurrent, paths).ConfigureAwait(false);
            _options.StepHook?.Invoke(SwapStep.AfterRetireCurrentJournal);
            // current still stands, so a .backup here is an earlier swap's that its cleanup could not
            // delete; it would block the rename below.
            DeleteTreeSafely(paths.Backup);
            if (!await TryMoveDirectoryAsync(paths.Current, paths.Backup).ConfigureAwait(false))
            {
                return SwapOutcome.RestartRequired;
            }

            _options.StepHook?.Invoke(SwapStep.AfterRetireCurrentMove);
        }

        if (startPhase <= SwapPhase.PromoteStaging)
        {
            await WriteJournalAsync(journal, SwapPhase.PromoteStaging, paths).ConfigureAwait(false);
            _options.StepHook?.Invoke(SwapStep.AfterPromoteStagingJournal);
            if (!await TryMoveDirectoryAsync(paths.Staging, paths.Current).ConfigureAwait(false))
            {
                // The old build is still parked in .backup, so recovery can restore it.
                return SwapOutcome.RestartRequired;
            }

            _options.StepHook?.Invoke(SwapStep.AfterPromoteStagingMove);
        }

        // Commit, cleanup and journal clearing run on every path through here, including recovery
        // starting at CommitMetadata, so the state is rewritten from whatever build now sits in
        // current.
        await WriteJournalAsync(journal, SwapPhase.CommitMetadata, paths).ConfigureAwait(false);
        _options.StepHook?.Invoke(SwapStep.AfterCommitMetadataJournal);

        // The exe path and recorded hashes are derived from the manifest that now
        // lives in current, so they are rewritten together here rather than trusted
        // from anything the old build's state entry said.
        string? installedVersion = await CommitStateAsync(journal, paths).ConfigureAwait(false);
        _options.StepHook?.Invoke(SwapStep.AfterStateWritten);

        await WriteJournalAsync(journal, SwapPhase.Cleanup, paths).ConfigureAwait(false);
        _options.StepHook?.Invoke(SwapStep.AfterCleanupJournal);

        // Cleanup never throws, because failures there are logged only.
        Cleanup(journal, paths);
        _options.StepHook?.Invoke(SwapStep.AfterCleanupCompleted);

        // The journal is cleared only after cleanup. A crash in between leaves current without a
        // backup, which recovery treats as already swapped and completes by clearing the journal.
        ClearJournal(paths);
        _logger.Info($"Swap {journal.SwapId:N} completed; install is now '{installedVersion ?? "unknown"}'.");
        Report(progress, $"Installed {installedVersion ?? journal.ToVersion}.");
        return SwapOutcome.Completed;
    }

    private async Task<string?> CommitStateAsync(SwapJournal journal, SwapPaths paths)
    {
        FileManifest? manifest = await _manifestService
            .LoadAsync(Path.Combine(paths.Current, ManifestRelativePath), CancellationToken.None)
            .ConfigureAwait(false);

        // The existing state is read and updated in place, so fields not assigned below keep their
        // previous values. A missing or unreadable file starts from a fresh InstallState.
        InstallState state = await _stateStore.ReadAsync<InstallState>(paths.StatePath, CancellationToken.None).ConfigureAwait(false)
            ?? new InstallState();

        state.InstallRoot = paths.InstallRoot;
        state.InstallCompletedUtc = DateTimeOffset.UtcNow;
        state.ManifestRelativePath = ManifestRelativePath;
        // The download has now been installed, so no pending download remains.
        state.PendingDownload = null;

        if (manifest is not null)
        {
            state.InstalledVersion = manifest.Version;
            state.InstalledReleaseTag = manifest.ReleaseTag;
            state.Channel = manifest.Channel;
            state.InstalledAssetId = manifest.AssetId;
            state.InstalledAssetName = manifest.AssetName;
            state.InstalledZipSha256 = manifest.ZipSha256;
            // An empty exe path in the manifest keeps the previously recorded one.
            if (!string.IsNullOrEmpty(manifest.GameExeRelativePath))
            {
                state.GameExeRelativePath = manifest.GameExeRelativePath;
            }
        }
        else
        {
            // The staged build was verified against its manifest before the renames,
            // so this is unexpected, but a missing manifest must not leave the exe path
            // belonging to an older build than the recorded version.
            _logger.Warn($"No readable manifest in '{paths.Current}'; committing state from the journal instead.");
            state.InstalledVersion = journal.ToVersion ?? state.InstalledVersion;
            state.GameExeRelativePath = journal.NewGameExeRelativePath ?? state.GameExeRelativePath;
        }

        await _stateStore.WriteAsync(state, paths.StatePath, CancellationToken.None).ConfigureAwait(false);
        // Null only when neither the manifest nor the journal nor the earlier state supplied a
        // version.
        return state.InstalledVersion;
    }

    private void Cleanup(SwapJournal journal, SwapPaths paths)
    {
        try
        {
            if (_fileSystem.DirectoryExists(paths.Backup))
            {
                // Directory reparse points are removed as links by DeleteTreeSafely
                // rather than followed. Moving into .trash first means a crash mid-delete
                // cannot leave a half-deleted tree at a name the swap relies on; the
                // trash is swept again at the start of the next swap.
                string trashed = Path.Combine(paths.Trash, journal.SwapId.ToString("N"));
                // The trash entry is named by the swap id in "N" format, which is 32 hex digits
                // with no hyphens. This keeps concurrent leftovers from separate swaps from
                // colliding.
                _fileSystem.CreateDirectory(paths.Trash);
                try
                {
                    _fileSystem.MoveDirectory(PathHelper.Extended(paths.Backup), PathHelper.Extended(trashed));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger.Warn($"Could not move the old build to trash ({ex.Message}); deleting it in place.");
                    // If the move fails, the backup is deleted where it stands; a crash mid-delete
                    // then leaves a partial .backup tree.
                    trashed = paths.Backup;
                }

                DeleteTreeSafely(trashed);
            }
        }
        catch (Exception ex)
        {
            // The swap itself already succeeded; a leftover tree is swept on a later
            // run, so failing loudly here would be wrong.
            _logger.Warn($"Cleanup of the previous build failed; it will be swept on a later run: {ex.Message}");
        }

        try
        {
            // The cached archive is removed only when it is not to be kept and the journal names a
            // file that still exists.
            if (!_options.KeepDownloadedZip
                && !string.IsNullOrWhiteSpace(journal.SourceZipPath)
                && _fileSystem.FileExists(journal.SourceZipPath))
            {
                _fileSystem.DeleteFile(journal.SourceZipPath);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn($"Could not delete the cached download '{journal.SourceZipPath}': {ex.Message}");
        }
    }

    private void SweepTrash(SwapPaths paths)
    {
        try
        {
            if (!Directory.Exists(paths.Trash))
            {
                return;
            }

            // Each leftover tree is deleted on its own, so one failure is logged and does not stop
            // the rest.
            foreach (string directory in Directory.EnumerateDirectories(PathHelper.Extended(paths.Trash)))
            {
                try
                {
                    DeleteTreeSafely(directory);
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Could not sweep '{directory}': {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warn($"Could not sweep the trash directory: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes a directory tree without following links or junctions inside it.
    /// </summary>
    public static void DeleteTreeSafely(string path)
    {
        string extended = PathHelper.Extended(path);
        if (!Directory.Exists(extended))
        {
            return;
        }

        var info = new DirectoryInfo(extended);
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            // Removing a link or junction must never recurse into the target it points
            // at, which may live outside the install entirely.
            Directory.Delete(extended);
            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            // Symlinks are removed as links first so that recursing never reaches
            // whatever they point at.
            foreach (string entry in Directory.EnumerateFileSystemEntries(extended))
            {
                if (new FileInfo(entry).LinkTarget is not null)
                {
                    File.Delete(entry);
                }
            }
        }

        foreach (string file in Directory.EnumerateFiles(extended))
        {
            FileAttributes attributes = File.GetAttributes(file);
            // On Windows, File.Delete throws on read-only files, so the flag is cleared first.
            // Link entries are deleted without touching their attributes.
            if (!attributes.HasFlag(FileAttributes.ReparsePoint) && attributes.HasFlag(FileAttributes.ReadOnly))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }

            File.Delete(file);
        }

        foreach (string subdirectory in Directory.EnumerateDirectories(extended))
        {
            DeleteTreeSafely(subdirectory);
        }

        // Setting the attribute to Directory alone clears ReadOnly and every other flag, so the
        // delete below is not refused.
        if (info.Attributes.HasFlag(FileAttributes.ReadOnly))
        {
            File.SetAttributes(extended, FileAttributes.Directory);
        }

        // This delete is non-recursive. All children were removed above, so it throws if anything
        // new appeared in the meantime.
        Directory.Delete(extended);
    }

    private async Task<bool> TryMoveDirectoryAsync(string source, string destination)
    {
        // A missing source fails at once, without retries. Recovery then re-derives the state from
        // disk.
        if (!_fileSystem.DirectoryExists(source))
        {
            _logger.Error($"Cannot move '{source}' to '{destination}': the source no longer exists.");
            return false;
        }

        IReadOnlyList<int> delays = _options.MoveRetryDelaysMs;
        // Attempts equal the number of configured delays, with at least one attempt. The delay
        // after the final attempt is never used. For example, delays of [100, 250, 500] give three
        // attempts with waits of 100 ms and then 250 ms. An empty list gives one attempt and no
        // wait.
        int attempts = Math.Max(1, delays.Count);
        Exception? lastFailure = null;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                _fileSystem.MoveDirectory(PathHelper.Extended(source), PathHelper.Extended(destination));
                _logger.Info($"Renamed '{source}' to '{destination}' on attempt {attempt + 1}.");
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Windows Search or an AV scanner can hold a handle with no delete
                // sharing; such handles are usually transient, so a short backoff
                // resolves most of them.
                lastFailure = ex;
                _logger.Warn($"Rename '{source}' -> '{destination}' failed on attempt {attempt + 1}/{attempts}: {ex.Message}");
                if (attempt < attempts - 1)
                {
                    await Task.Delay(delays[attempt]).ConfigureAwait(false);
                }
            }
        }

        // A false result leaves the journal at its current phase for RecoverAsync.
        _logger.Error($"Rename '{source}' -> '{destination}' failed all {attempts} attempts; leaving the journal in place for recovery.", lastFailure ?? new IOException("Rename failed."));
        return false;
    }

    private async Task WriteJournalAsync(SwapJournal journal, SwapPhase phase, SwapPaths paths)
    {
        // Every journal write records the resolved paths, so recovery acts on the same directories
        // even when defaults were applied.
        journal.Phase = phase;
        journal.InstallRoot = paths.InstallRoot;
        journal.CurrentPath = paths.Current;
        journal.StagingPath = paths.Staging;
        journal.BackupPath = paths.Backup;

        // The metadata directory may not exist yet on a fresh install root.
        _fileSystem.CreateDirectory(paths.Metadata);
        await _stateStore.WriteAsync(journal, paths.JournalPath, CancellationToken.None).ConfigureAwait(false);
        _logger.Info($"Swap {journal.SwapId:N}: journalled phase {phase}.");
    }

    private void ClearJournal(SwapPaths paths)
    {
        try
        {
            if (_fileSystem.FileExists(paths.JournalPath))
            {
                _fileSystem.DeleteFile(paths.JournalPath);
            }

            // The .tmp sibling is removed too, so no stale copy of the journal remains beside the
            // install.
            string staleTemp = paths.JournalPath + ".tmp";
            if (_fileSystem.FileExists(staleTemp))
            {
                _fileSystem.DeleteFile(staleTemp);
            }
        }
        catch (Exception ex)
        {
            // A leftover journal next to a complete install is resolved by recovery as
            // a swap that already finished.
            _logger.Error($"Could not clear the swap journal at '{paths.JournalPath}'.", ex);
        }
    }

    /// <summary>
    /// Checks the free space on the install root's volume, because journalling and
    /// the renames both fail ungracefully when it is out of space.
    /// </summary>
    private bool HasEnoughFreeSpace(SwapPaths paths)
    {
        try
        {
            // A configured probe replaces the DriveInfo lookup.
            long free = _options.FreeSpaceProbe is not null
                ? _options.FreeSpaceProbe(paths.InstallRoot)
                : new DriveInfo(PathHelper.VolumeOf(paths.InstallRoot)).AvailableFreeSpace;

            // Free space exactly equal to the floor passes.
            if (free >= _options.RequiredFreeBytes)
            {
                return true;
            }

            _logger.Error($"Refusing to swap: '{paths.InstallRoot}' has {free} bytes free, " +
                          $"below the {_options.RequiredFreeBytes} byte floor needed to journal the swap safely.");
            return false;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // If free space cannot be measured, the swap proceeds rather than blocking the update.
            _logger.Warn($"Could not determine free space on '{paths.InstallRoot}'; continuing: {ex.Message}");
            return true;
        }
    }

    private static void Report(IProgress<ProgressReport>? progress, string message)
        => progress?.Report(new ProgressReport(ProgressPhase.Swapping, 0, 0, 0, null, message));

    /// <summary>Resolves every stage path from the install root, applying the documented defaults.</summary>
    private static SwapPaths ResolvePaths(SwapJournal journal)
    {
        // An empty root throws before any path is resolved or any check runs.
        if (string.IsNullOrWhiteSpace(journal.InstallRoot))
        {
            throw new ArgumentException("SwapJournal.InstallRoot is required.", nameof(journal));
        }

        // A relative root is resolved against the process working directory.
        string installRoot = Path.GetFullPath(journal.InstallRoot);
        string metadata = Path.Combine(installRoot, MetadataDirectoryName);
        var paths = new SwapPaths(
            InstallRoot: installRoot,
            Current: Resolve(journal.CurrentPath, installRoot, CurrentDirectoryName),
            Staging: Resolve(journal.StagingPath, installRoot, StagingDirectoryName),
            Backup: Resolve(journal.BackupPath, installRoot, BackupDirectoryName),
            Trash: Path.Combine(installRoot, TrashDirectoryName),
            Metadata: metadata,
            JournalPath: Path.Combine(metadata, JournalFileName),
            StatePath: Path.Combine(metadata, StateFileName));

        // A CrossVolumeSwapException thrown here escapes from both SwapAsync and RecoverAsync
        // before any other check.
        EnsureSingleVolume(paths);

        // Echo the defaults back so the journal on disk always names the real paths.
        journal.CurrentPath = paths.Current;
        journal.StagingPath = paths.Staging;
        journal.BackupPath = paths.Backup;
        return paths;
    }

    /// <summary>
    /// A configured relative path is resolved against the install root, not the working directory.
    /// For example, "old" under root R becomes R/old.
    /// </summary>
    private static string Resolve(string? configured, string root, string defaultName)
        => string.IsNullOrWhiteSpace(configured) ? Path.Combine(root, defaultName) : Path.GetFullPath(configured, root);

    /// <summary>
    /// All stage directories must share the install root's volume: a cross-volume
    /// destination would silently become a copy, which is a much longer non-atomic
    /// window.
    /// </summary>
    private static void EnsureSingleVolume(SwapPaths paths)
    {
        // Trash and metadata are checked too, because cleanup renames the backup into trash and
        // the journal lives in metadata.
        foreach (string stage in new[] { paths.Current, paths.Staging, paths.Backup, paths.Trash, paths.Metadata })
        {
            if (!PathHelper.SameVolume(paths.InstallRoot, stage))
            {
                throw new CrossVolumeSwapException(paths.InstallRoot, stage);
            }
        }
    }

    private sealed record SwapPaths(
        string InstallRoot,
        string Current,
        string Staging,
        string Backup,
        string Trash,
        string Metadata,
        string JournalPath,
        string StatePath);
}
