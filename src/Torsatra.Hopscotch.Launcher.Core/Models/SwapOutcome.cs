/*
 * Enumerates the terminal results shared by SwapAsync and RecoverAsync, so a fresh swap and a
 * recovery report through one type.
 */
namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>Terminal result of <see cref="Abstractions.IInstallSwapper.SwapAsync"/> / <see cref="Abstractions.IInstallSwapper.RecoverAsync"/>.</summary>
public enum SwapOutcome
{
    /// <summary>
    /// Being first, Completed is the value of default(SwapOutcome).
    /// </summary>
    Completed,
    RolledBack,
    GameRunning,
    StagingMissing,
    StagingUnverified,
    InsufficientDiskSpace,
    RestartRequired,
    NothingToRecover,
    Unrecoverable,
}
