using System.Diagnostics;

namespace Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;

/// <summary>Runs tools through <see cref="Process"/>; each argument is passed as one, so spaces are never split.</summary>
public sealed class ProcessRunner : IProcessRunner
{
    public ProcessResult Run(string fileName, IReadOnlyList<string> arguments)
    {
        var startInfo = CreateStartInfo(fileName, arguments);
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"'{fileName}' could not be started.");
        // Both streams are drained at once, so a tool filling one pipe can't stall on the other.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return new ProcessResult(process.ExitCode, output.GetAwaiter().GetResult(), error);
    }

    public int Start(string fileName, IReadOnlyList<string> arguments)
    {
        // Disposing releases only this handle; the tool keeps running after the launcher quits.
        using var process = Process.Start(CreateStartInfo(fileName, arguments))
            ?? throw new InvalidOperationException($"'{fileName}' could not be started.");
        return process.Id;
    }

    private static ProcessStartInfo CreateStartInfo(string fileName, IReadOnlyList<string> arguments)
    {
        var startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }
}
