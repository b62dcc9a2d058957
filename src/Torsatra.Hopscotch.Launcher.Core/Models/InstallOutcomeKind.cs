namespace Torsatra.Hopscotch.Launcher.Core.Models;


/// <summary>How an install or update attempt ended.</summary>
public enum InstallOutcomeKind
{
    /// <summary>
    /// Completed is the zero value, so a defaulted outcome reads as success.
    /// </summary>
    Completed,
    GameRunning,
    RestartRequired,
    HashMismatch,
    InsufficientDiskSpace,
    Cancelled,
    Blocked,
    Failed,
}
