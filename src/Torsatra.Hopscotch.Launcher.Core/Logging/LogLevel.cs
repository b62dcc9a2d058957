namespace Torsatra.Hopscotch.Launcher.Core.Logging;

/// <summary>Severity of a launcher log entry.</summary>
public enum LogLevel
{
    /// <summary>
    /// Declared from least to most severe, so comparisons like level &gt;= Warn filter by severity.
    /// </summary>
    Debug,
    Info,
    Warn,
    Error,
}
