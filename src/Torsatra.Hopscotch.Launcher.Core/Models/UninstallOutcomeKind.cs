namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>How an uninstall attempt ended.</summary>
public enum UninstallOutcomeKind
{
    Completed,
    /// <summary>
    /// The only non-success kind, so other failures can't be expressed by this enum.
    /// </summary>
    GameRunning,
}
