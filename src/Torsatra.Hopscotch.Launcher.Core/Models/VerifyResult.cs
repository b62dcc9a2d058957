namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>The result of the last verification of the installed files.</summary>
public enum VerifyResult
{
    /// <summary>
    /// Never is the zero value, so a defaulted result means not yet verified, not failed.
    /// </summary>
    Never,
    Ok,
    Failed,
}
