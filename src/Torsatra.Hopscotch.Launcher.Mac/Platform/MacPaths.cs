using Torsatra.Hopscotch.Launcher.Core;
using Torsatra.Hopscotch.Launcher.Core.Logging;

namespace Torsatra.Hopscotch.Launcher.Mac.Platform;

/// <summary>The folders and files the macOS launcher uses, all under the per-user data root.</summary>
public static class MacPaths
{
    /// <summary><c>&lt;data root&gt;/NorreNor/HopscotchLauncher</c>, where the config, keys and logs live.</summary>
    public static string DataDirectory { get; } =
        Path.Combine(LauncherDataRoot.LocalApplicationData, "NorreNor", "HopscotchLauncher");

    /// <summary>The launcher's log folder, the one <see cref="FileLogger"/> writes to.</summary>
    public static string LogsDirectory => FileLogger.DefaultDirectory;

    /// <summary>Where launcher updates are downloaded and the self-update helper script is written.</summary>
    public static string UpdateDirectory { get; } = Path.Combine(DataDirectory, "updates");

    /// <summary>The log the detached self-update helper appends to.</summary>
    public static string SelfUpdateHelperLogPath { get; } = Path.Combine(LogsDirectory, "self-update-helper.log");

    /// <summary>Records the last launcher update attempted, so automatic checks don't retry it at once.</summary>
    public static string SelfUpdateMarkerPath { get; } = Path.Combine(DataDirectory, "self-update.marker.json");

    /// <summary>The game's install root when the player hasn't chosen one.</summary>
    public static string DefaultGameInstallRoot { get; } = Path.Combine(DataDirectory, "Game");

    /// <summary>The game's own saves, under the engine's company and product names.</summary>
    public static string GamePlayerDataDirectory { get; } =
        Path.Combine(LauncherDataRoot.LocalApplicationData, "DefaultCompany", "Project Hopscotch");
}
