namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>Path forms and volume lookups shared by the install code.</summary>
public static class PathHelper
{
    private const string ExtendedPrefix = @"\\?\";

    /// <summary>The path without the Windows long-path prefix.</summary>
    public static string Plain(string path) =>
        path.StartsWith(ExtendedPrefix, StringComparison.Ordinal) ? path[ExtendedPrefix.Length..] : path;

    /// <summary>
    /// On Windows, the full path with the long-path prefix so deep trees stay reachable; elsewhere the
    /// path unchanged.
    /// </summary>
    public static string Extended(string path)
    {
        if (!OperatingSystem.IsWindows() || path.StartsWith(ExtendedPrefix, StringComparison.Ordinal))
        {
            return path;
        }

        return ExtendedPrefix + Path.GetFullPath(path);
    }

    /// <summary>The mount point (or drive root) that holds <paramref name="path"/>.</summary>
    public static string VolumeOf(string path)
    {
        var full = Path.GetFullPath(Plain(path));
        if (OperatingSystem.IsWindows())
        {
            return Path.GetPathRoot(full) ?? full;
        }

        // The longest mount point that is a whole-segment prefix of the path.
        var best = "/";
        foreach (var drive in DriveInfo.GetDrives())
        {
            var mount = drive.Name.TrimEnd('/');
            if (mount.Length + 1 > best.Length
                && (full == mount || full.StartsWith(mount + "/", StringComparison.Ordinal)))
            {
                best = mount + "/";
            }
        }

        return best;
    }

    public static bool SameVolume(string first, string second) =>
        string.Equals(VolumeOf(first), VolumeOf(second), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
