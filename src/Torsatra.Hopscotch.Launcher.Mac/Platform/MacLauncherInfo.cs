using System.Reflection;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Mac.Platform;

/// <summary>Facts about the running launcher build.</summary>
public static class MacLauncherInfo
{
    /// <summary>The app's own version (the project's <c>Version</c>), compared with the launcher manifest's.</summary>
    public static SemVer Version { get; } = Resolve();

    private static SemVer Resolve()
    {
        var assembly = typeof(MacLauncherInfo).Assembly;
        // The informational version may carry "+<commit>" build metadata, which SemVer ignores.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (SemVer.TryParse(informational, out var version))
        {
            return version;
        }

        var assemblyVersion = assembly.GetName().Version ?? new Version(0, 0, 0);
        return new SemVer(assemblyVersion.Major, assemblyVersion.Minor, Math.Max(assemblyVersion.Build, 0));
    }
}
