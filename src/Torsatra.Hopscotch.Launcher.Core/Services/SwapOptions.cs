using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>Tunables of <see cref="InstallSwapper"/>.</summary>
public sealed class SwapOptions
{
    /// <summary>Keep the downloaded archive after a successful swap.</summary>
    public bool KeepDownloadedZip { get; init; }

    /// <summary>Waits between attempts of a directory rename; the count is the number of attempts.</summary>
    public IReadOnlyList<int> MoveRetryDelaysMs { get; init; } = [100, 250, 500, 1000];

    /// <summary>Free bytes the install volume must have to journal a swap safely.</summary>
    public long RequiredFreeBytes { get; init; } = 64L * 1024 * 1024;

    /// <summary>Replaces the free-space lookup of the install root's volume.</summary>
    public Func<string, long>? FreeSpaceProbe { get; init; }

    /// <summary>Called at each step boundary of a swap (tests use it to simulate a crash).</summary>
    internal Action<SwapStep>? StepHook { get; init; }
}

/// <summary>A stage directory resolved to another volume than the install root.</summary>
public sealed class CrossVolumeSwapException(string installRoot, string stagePath)
    : IOException($"'{stagePath}' is not on the same volume as the install root '{installRoot}'.");
