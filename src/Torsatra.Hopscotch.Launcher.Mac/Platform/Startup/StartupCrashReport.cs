using System.Runtime.InteropServices;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;

namespace Torsatra.Hopscotch.Launcher.Mac.Platform.Startup;

/// <summary>
/// Records failures that happen before (or while) the UI starts, in <c>startup-crash.log</c> in the logs folder,
/// and tells the user through a plain system dialog. Nothing here throws.
/// </summary>
public static class StartupCrashReport
{
    private static readonly object Lock = new();

    public static string ReportPath { get; } = Path.Combine(MacPaths.LogsDirectory, "startup-crash.log");

    /// <summary>Appends the exception with where it was caught; gives the report's path, or null when it couldn't be written.</summary>
    public static string? Write(Exception exception, string source, string[] args)
    {
        var text = $"""
            {DateTimeOffset.UtcNow:O} crash during {source}
            launcher {MacLauncherInfo.Version}, {RuntimeInformation.OSDescription}, {RuntimeInformation.ProcessArchitecture}
            arguments: {string.Join(' ', args)}
            {exception}

            """;
        return Append(text) ? ReportPath : null;
    }

    /// <summary>Appends one timestamped line.</summary>
    public static void Note(string message) => Append($"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");

    /// <summary>What the dialog says: the error and where the report is.</summary>
    public static string DialogMessage(Exception exception, string? reportPath) =>
        $"The Project Hopscotch launcher couldn't start.\n\n{exception.Message}" +
        (reportPath is null ? string.Empty : $"\n\nA report was saved to {reportPath}");

    /// <summary>Shows the message in a dialog through <c>osascript</c> and waits for OK; does nothing where that fails.</summary>
    public static void ShowDialog(IProcessRunner processRunner, string message)
    {
        try
        {
            // The message goes in as an argument, so no quoting of it is needed.
            processRunner.Run("osascript",
            [
                "-e", "on run argv",
                "-e", "display dialog (item 1 of argv) with title \"Project Hopscotch\" buttons {\"OK\"} default button \"OK\" with icon stop",
                "-e", "end run",
                message,
            ]);
        }
        catch (Exception)
        {
            // No dialog tool: the report on disk is all there is.
        }
    }

    private static bool Append(string text)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ReportPath)!);
                File.AppendAllText(ReportPath, text);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
