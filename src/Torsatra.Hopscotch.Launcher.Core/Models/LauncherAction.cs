namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>The main action the launcher currently offers.</summary>
public enum LauncherAction
{
    /// <summary>
    /// Install is the zero value, so a defaulted action offers Install.
    /// </summary>
    Install,
    Update,
    Play,
    Repair,
    ResumeDownload,
    ResumeInstall,
    Busy,
    Error,
}
