namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

/// <summary>Wall clock, indirected so time-dependent logic (grace window) is unit-testable.</summary>
public interface IClock
{
    /// <summary>
    /// Returned as DateTimeOffset, so comparisons stay unambiguous regardless of the machine's time
    /// zone.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
