namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

/// <summary>Launches the downloaded launcher-installer executable detached.</summary>
public interface IInstallerLauncher
{
    /// <summary>
    /// Synchronous and returns nothing, so callers get no process handle or exit code.
    /// </summary>
    void Start(string installerPath, string arguments);
}
