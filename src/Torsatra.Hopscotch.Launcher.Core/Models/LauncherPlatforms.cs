namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>Platform identifiers used by the launcher.</summary>
public static class LauncherPlatforms
{
    /// <summary>
    /// These are const, so values compile into referencing assemblies; changing one needs those
    /// rebuilt.
    /// </summary>
    public const string Windows = "win64";
    public const string MacOS = "applsisgay";
}
