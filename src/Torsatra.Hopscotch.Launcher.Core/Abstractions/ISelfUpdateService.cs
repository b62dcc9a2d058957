namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

using Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Checks for and applies a newer Hopscotch <b>launcher</b> release (the app itself), independently of game
/// updates.
/// </summary>
public interface ISelfUpdateService
{
    /// <summary>Returns the target launcher release if one is newer than the running build, else null.</summary>
    /// <remarks>
    /// <paramref name="userInitiated"/> distinguishes an explicit "Check for Updates" click
    /// (<see langword="true"/>) from an automatic start-up / periodic check (<see langword="false"/>).
    /// </remarks>
    Task<ReleaseInfo?> CheckForUpdateAsync(bool userInitiated, CancellationToken cancellationToken);

    /// <summary>
    /// Downloads the launcher installer, verifies its SHA-256, launches it, and reports
    /// <see cref="SelfUpdateOutcomeKind.InstallerStarted"/>. Returns <see cref="SelfUpdateOutcomeKind.Failed"/> /
    /// <see cref="SelfUpdateOutcomeKind.VerificationFailed"/> / etc. on a stage failure.
    /// </summary>
    Task<SelfUpdateOutcome> ApplyUpdateAsync(ReleaseInfo release, IProgress<ProgressReport>? progress, CancellationToken cancellationToken);

    /// <summary>
    /// Combined entry point: checks for an update and applies it when one is found.
    /// <paramref name="userInitiated"/> is forwarded to <see cref="CheckForUpdateAsync"/>; see its remarks.
    /// </summary>
    Task<SelfUpdateOutcome> UpdateIfAvailableAsync(bool userInitiated, IProgress<ProgressReport>? progress, CancellationToken cancellationToken, Action<ReleaseInfo>? onUpdateFound = null);
}
