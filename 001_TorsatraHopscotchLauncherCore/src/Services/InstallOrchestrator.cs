using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

// SKELETON: filled in by the install-pipeline work (issue 3). The constructor is the one
// ServiceRegistration calls, by name and order.
public sealed class InstallOrchestrator : IInstallOrchestrator
{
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
    }

    public Task<EvaluateOutcome> EvaluateAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<InstallOutcome> InstallOrUpdateAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<VerifyOutcome> VerifyAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<UninstallOutcome> UninstallAsync(bool deleteSaves, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<LaunchOutcome> PlayAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
}
