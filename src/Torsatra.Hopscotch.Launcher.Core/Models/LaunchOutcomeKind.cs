namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>How an attempt to start the game ended.</summary>
public enum LaunchOutcomeKind
{
    /// <summary>
    /// Launched is the zero value, so a defaulted outcome reads as a successful launch.
    /// </summary>
    Launched,
    Blocked,
    GameExeMissing,
}
