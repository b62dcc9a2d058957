namespace Torsatra.Hopscotch.Launcher.Core.Models;

public sealed class LauncherConfig
{
    /// <summary>
    /// MissionUrl starts from this value, so a settings file without that key uses it.
    /// </summary>
    public const string DefaultMissionUrl = "https://api.mission-control.example";

    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Not initialized, so it takes the enum's zero value.
    /// </summary>
    public Channel Channel { get; set; }
    public string? InstallRoot { get; set; }
    public string? LaunchArguments { get; set; }
    public bool KeepDownloadedZip { get; set; }
    /// <summary>Minimize to the system tray when the game starts; default true.</summary>
    public bool MinimizeToTrayOnPlay { get; set; } = true;
    /// <summary>Automatic checks for launcher updates; default true.</summary>
    public bool LauncherSelfUpdate { get; set; } = true;
    /// <summary>Minimum log severity (Info, Warning, Error). Default Info.</summary>
    public string LogLevel { get; set; } = "Info";
    /// <summary>Mission Control URL. Default production.</summary>
    public string MissionUrl { get; set; } = DefaultMissionUrl;
}
