namespace Torsatra.Hopscotch.Launcher.Core.Logging;

/// <summary>
/// Appends timestamped lines to the launcher's log file. Logging never throws: a line that can't be
/// written is dropped.
/// </summary>
public sealed class FileLogger
{
    private readonly object _lock = new();

    /// <summary>Logs to <c>&lt;data root&gt;/NorreNor/HopscotchLauncher/logs/launcher.log</c>.</summary>
    public FileLogger()
        : this(Path.Combine(DefaultDirectory, "launcher.log"))
    {
    }

    public FileLogger(string logPath) => LogPath = logPath;

    /// <summary>The folder the launcher's logs go to.</summary>
    public static string DefaultDirectory { get; } =
        Path.Combine(LauncherDataRoot.LocalApplicationData, "NorreNor", "HopscotchLauncher", "logs");

    public string LogPath { get; }

    public void Info(string message) => Write(LogLevel.Info, message, null);

    public void Warn(string message) => Write(LogLevel.Warn, message, null);

    public void Error(string message, Exception? exception = null) => Write(LogLevel.Error, message, exception);

    private void Write(LogLevel level, string message, Exception? exception)
    {
        var line = $"{DateTimeOffset.UtcNow:yyyy-MM-dd'T'HH:mm:ss.fff'Z'} [{level.ToString().ToUpperInvariant()}] {message}";
        if (exception is not null)
        {
            line += Environment.NewLine + exception;
        }

        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nowhere left to report it.
        }
    }
}
