namespace Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;

/// <summary>What a tool printed and how it exited.</summary>
public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError);

/// <summary>Runs the command-line tools the launcher needs (<c>security</c>, <c>osascript</c>, the update helper...).</summary>
public interface IProcessRunner
{
    /// <summary>Runs a tool to its end and gives its exit code and output. Throws when the tool can't be started.</summary>
    ProcessResult Run(string fileName, IReadOnlyList<string> arguments);

    /// <summary>Starts a tool without waiting for it and gives its process id. Throws when it can't be started.</summary>
    int Start(string fileName, IReadOnlyList<string> arguments);
}
