namespace Torsatra.Hopscotch.Launcher.Mac.Platform.Bundles;

/// <summary>The <c>.app</c> bundle the launcher runs from.</summary>
public static class MacBundle
{
    /// <summary>
    /// The <c>X.app</c> folder when the app runs from <c>X.app/Contents/MacOS/</c>; null otherwise (e.g. under
    /// <c>dotnet run</c>).
    /// </summary>
    public static string? TryGetRunningBundlePath() => TryGetBundlePath(AppContext.BaseDirectory);

    internal static string? TryGetBundlePath(string baseDirectory)
    {
        var macOs = new DirectoryInfo(Path.TrimEndingDirectorySeparator(baseDirectory));
        var contents = macOs.Parent;
        var bundle = contents?.Parent;
        return macOs.Name == "MacOS" && contents?.Name == "Contents" &&
               bundle is not null && bundle.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            ? bundle.FullName
            : null;
    }
}
