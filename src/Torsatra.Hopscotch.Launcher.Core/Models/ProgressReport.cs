namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>
/// One progress update of a long-running launcher action. Byte counts are zero when the phase has
/// no byte total (the swap, for example).
/// </summary>
public sealed record ProgressReport(
    ProgressPhase Phase,
    long BytesDone,
    long BytesTotal,
    double FilesPerSecond,
    TimeSpan? Eta,
    string? Message)
{
    /// <summary>Transfer rate of a download; zero for phases that move no bytes over the network.</summary>
    public double BytesPerSecond { get; init; }
}
