namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

/// <summary>
/// Creates and removes shortcuts that LAUNCH THE GAME (<c>game.exe</c>).
/// </summary>
/// <remarks>
/// <para>
/// Two distinct shortcut sets — never mix them with each other:
/// </para>
/// <list type="bullet">
///   <item>Launcher shortcuts (Desktop + Start Menu Hopscotch Launcher): created/removed by the installer.</item>
///   <item>Game shortcuts (Desktop + Start Menu): created/removed by this service.</item>
/// </list>
/// </remarks>
public interface IShortcutService
{
    /// <summary>Creates (or refreshes) the selected game shortcuts so they point at <paramref name="gameExePath"/>.</summary>
    void CreateGameShortcuts(string gameExePath, bool desktop, bool startMenu);

    /// <summary>Removes the game shortcuts (Desktop + Start Menu). Never touches launcher shortcuts.</summary>
    void RemoveGameShortcuts();

    /// <summary>True if AT LEAST ONE game shortcut exists.</summary>
    bool ShortcutsExist();
}
