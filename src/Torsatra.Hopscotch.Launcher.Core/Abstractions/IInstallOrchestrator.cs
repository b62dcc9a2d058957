/*
 * Declares the launcher's five top-level operations, each cancellable and each returning its own
 * outcome type.
 */
namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

using System;
using System.Threading.Tasks;
using System.Threading;
using Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>
/// Coordinates install / verify / uninstall / play / install-or-update using the low-level services.
/// </summary>
public interface IInstallOrchestrator
{
    Task<EvaluateOutcome> EvaluateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Install-or-update and verify are the only operations here that take a progress sink; the
    /// other three take none.
    /// </summary>
    Task<InstallOutcome> InstallOrUpdateAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken);

    Task<VerifyOutcome> VerifyAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken);

    /// <summary>
    /// deleteSaves chooses whether saves are removed along with the install.
    /// </summary>
    Task<UninstallOutcome> UninstallAsync(bool deleteSaves, CancellationToken cancellationToken);

    Task<LaunchOutcome> PlayAsync(CancellationToken cancellationToken);
}
