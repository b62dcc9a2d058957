namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>The release channel a build comes from.</summary>
public enum Channel
{
    /// <summary>
    /// Playtest is the zero value, so a defaulted Channel is Playtest.
    /// </summary>
    Playtest,
    Beta,
}
