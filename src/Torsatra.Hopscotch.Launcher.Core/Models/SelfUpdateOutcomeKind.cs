namespace Torsatra.Hopscotch.Launcher.Core.Models;


/// <summary>
/// How a self-update attempt ended. Mirrors <see cref="InstallOutcomeKind"/> where the cause overlaps
/// but is named distinctly so callers don't conflate a game install outcome with a launcher self-update one.
/// </summary>
public enum SelfUpdateOutcomeKind
{
    /// <summary>
    /// UpToDate is the zero value, so a defaulted outcome reports no update rather than a failure.
    /// </summary>
    UpToDate,
    InstallerStarted,
    CheckFailed,
    Suppressed,
    DownloadUnavailable,
    GameRunning,
    VerificationFailed,
    Failed,
    Cancelled,
}
