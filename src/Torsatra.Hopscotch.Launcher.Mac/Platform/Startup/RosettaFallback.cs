using System.Runtime.InteropServices;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;

namespace Torsatra.Hopscotch.Launcher.Mac.Platform.Startup;

/// <summary>
/// When the arm64 launcher fails to start on an Apple silicon Mac, starts it once more as x86_64 under Rosetta
/// (<c>arch -x86_64</c>). The relaunch carries a marker argument, so it never relaunches again.
/// </summary>
public static class RosettaFallback
{
    public const string MarkerArgument = "--torsatra-rosetta-fallback";

    /// <summary>True in the process that a fallback started.</summary>
    public static bool IsFallbackProcess(string[] args) => args.Contains(MarkerArgument, StringComparer.Ordinal);

    /// <summary>Starts the relaunch; true when one was started. Declines off an arm64 Mac and in the fallback itself.</summary>
    public static bool TryRelaunch(string[] args, Action<string> note)
    {
        if (!OperatingSystem.IsMacOS() || RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
        {
            return false;
        }

        if (IsFallbackProcess(args))
        {
            note("The Rosetta fallback failed to start as well; not relaunching again.");
            return false;
        }

        var executable = Environment.ProcessPath;
        if (executable is null)
        {
            note("No executable path to relaunch under Rosetta.");
            return false;
        }

        try
        {
            var pid = new ProcessRunner().Start("arch", ["-x86_64", executable, .. args, MarkerArgument]);
            note($"Relaunched under Rosetta (pid {pid}).");
            return true;
        }
        catch (Exception ex)
        {
            note($"Couldn't relaunch under Rosetta: {ex.Message}");
            return false;
        }
    }
}
