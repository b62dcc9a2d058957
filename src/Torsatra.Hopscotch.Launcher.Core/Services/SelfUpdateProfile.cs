using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>What differs between platforms in a launcher self-update.</summary>
/// <param name="PlatformId">The <c>platform</c> asked of <c>GET /api/launcher/manifest</c>.</param>
/// <param name="InstallerFileName">The name the downloaded installer gets in the update directory.</param>
/// <param name="InstallerArguments">The arguments the installer is started with.</param>
public sealed record SelfUpdateProfile(string PlatformId, string InstallerFileName, string InstallerArguments)
{
    /// <summary>
    /// The macOS launcher comes as a zip of the app bundle; its installer is given the zip's path and
    /// finds the running bundle itself, so it needs no arguments.
    /// </summary>
    public static SelfUpdateProfile MacOS { get; } = new(LauncherPlatforms.MacOS, "HopscotchLauncher-macos.zip", string.Empty);
}
