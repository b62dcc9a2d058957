/*
 * Starts the installer as a separate process with the given arguments and returns once it is
 * launched, without waiting for it to exit.
 */
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using System.Diagnostics;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

public sealed class ProcessInstallerLauncher : IInstallerLauncher
{
    public void Start(string installerPath, string arguments)
    {
        var processStartInfo = new ProcessStartInfo(installerPath)
        {
            Arguments = arguments,
            UseShellExecute = false
        };
        // Runs the installer from its own folder; a null folder becomes empty, which keeps the
        // current directory.
        processStartInfo.WorkingDirectory = Path.GetDirectoryName(installerPath) ?? string.Empty;

        // Disposing here releases only the handle, so the installer keeps running.
        using var process = Process.Start(processStartInfo);
        if (process is null)
        {
            throw new InvalidOperationException("The installer process could not be started.");
        }
    }
}
