namespace Torsatra.Hopscotch.Launcher.Core.Models;


/// <summary>The phase of a long-running launcher action.</summary>
public enum ProgressPhase
{
    /// <summary>
    /// CheckingUpdates is the zero value, so a defaulted phase reads as checking updates.
    /// </summary>
    CheckingUpdates,
    Downloading,
    Verifying,
    Extracting,
    Swapping,
    Repairing,
}
