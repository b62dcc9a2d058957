using Torsatra.Hopscotch.Launcher.Core.Logging;

namespace Torsatra.Hopscotch.Launcher.Mac.Platform.Game;

/// <summary>The game's data that lives outside its install: the engine's preference file.</summary>
public sealed class MacPlayerData
{
    private readonly FileLogger _logger;

    public MacPlayerData(FileLogger logger) => _logger = logger;

    /// <summary><c>~/Library/Preferences/unity.DefaultCompany.Project Hopscotch.plist</c>, the game's stored settings.</summary>
    public static string PreferencesPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Preferences", "unity.DefaultCompany.Project Hopscotch.plist");

    /// <summary>Deletes the game's preference file; true when one was deleted.</summary>
    public bool TryDeletePreferences()
    {
        try
        {
            if (!File.Exists(PreferencesPath))
            {
                return false;
            }

            File.Delete(PreferencesPath);
            _logger.Info($"Deleted the game's preferences: {PreferencesPath}");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Error($"Couldn't delete the game's preferences at '{PreferencesPath}'", ex);
            return false;
        }
    }
}
