using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;

namespace Torsatra.Hopscotch.Launcher.Mac.Platform.Shortcuts;

/// <summary>
/// The game's shortcuts: symbolic links named <c>Project Hopscotch.app</c> to the game's bundle, on the Desktop
/// and in <c>~/Applications</c> (the Mac's counterpart of the Start Menu). Only symbolic links are ever replaced
/// or removed, so a real app there, the launcher's included, is never touched.
/// </summary>
public sealed class MacShortcutService : IShortcutService
{
    internal const string LinkName = "Project Hopscotch.app";

    private readonly FileLogger _logger;
    private readonly string _home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public MacShortcutService(FileLogger logger) => _logger = logger;

    private string DesktopLink => Path.Combine(_home, "Desktop", LinkName);

    private string ApplicationsLink => Path.Combine(_home, "Applications", LinkName);

    public void CreateGameShortcuts(string gameExePath, bool desktop, bool startMenu)
    {
        var bundle = FindBundle(gameExePath);
        if (bundle is null)
        {
            _logger.Warn($"No game shortcuts made: '{gameExePath}' is not inside an .app bundle.");
            return;
        }

        if (desktop)
        {
            CreateLink(DesktopLink, bundle);
        }

        if (startMenu)
        {
            CreateLink(ApplicationsLink, bundle);
        }
    }

    public void RemoveGameShortcuts()
    {
        foreach (var link in new[] { DesktopLink, ApplicationsLink })
        {
            if (IsSymbolicLink(link))
            {
                File.Delete(link);
                _logger.Info($"Removed the game shortcut {link}");
            }
        }
    }

    public bool ShortcutsExist() => IsSymbolicLink(DesktopLink) || IsSymbolicLink(ApplicationsLink);

    private void CreateLink(string link, string bundle)
    {
        if (IsSymbolicLink(link))
        {
            File.Delete(link);
        }
        else if (Path.Exists(link))
        {
            _logger.Warn($"Not replacing '{link}': it is not a shortcut this launcher made.");
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        File.CreateSymbolicLink(link, bundle);
        _logger.Info($"Game shortcut {link} -> {bundle}");
    }

    private static bool IsSymbolicLink(string path) => new FileInfo(path).LinkTarget is not null;

    /// <summary>The nearest folder named <c>*.app</c> that holds <paramref name="path"/>.</summary>
    private static string? FindBundle(string path)
    {
        for (var dir = Path.GetDirectoryName(path); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            if (dir.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                return dir;
            }
        }

        return null;
    }
}
