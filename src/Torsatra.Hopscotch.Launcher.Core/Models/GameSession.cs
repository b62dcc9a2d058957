using System.Diagnostics;

namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>
/// Wraps a spawned game <see cref="Process"/> so callers can synchronously capture identity
/// at spawn time (PID, start timestamp) and await exit without threading the underlying
/// <see cref="Process"/> through.
/// </summary>
public sealed class GameSession : IDisposable
{
    private readonly Process _process;

    public GameSession(Process process)
    {
        _process = process;
        // Read once here, so ProcessId never touches the Process again.
        ProcessId = process.Id;
        // This is when the wrapper was built, not the operating system's start time.
        StartedUtc = DateTimeOffset.UtcNow;
    }

    public Process Process => _process;
    public int ProcessId { get; }
    public DateTimeOffset StartedUtc { get; }
    public bool HasExited => _process.HasExited;
    /// <summary>
    /// Null while running, because Process.ExitCode throws until the process has exited.
    /// </summary>
    public int? ExitCode => _process.HasExited ? _process.ExitCode : null;

    // ConfigureAwait(false) keeps continuations off the captured sync context.
    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken)
    {
        await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return _process.ExitCode;
    }

    /// <summary>
    /// The session owns the Process and disposes it.
    /// </summary>
    public void Dispose() => _process.Dispose();
}
