namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

using System.Threading.Tasks;
using System.Threading;
using System.Linq;

/// <summary>
/// Detects whether a process for the installed game (or anything running inside the install
/// directory) is currently alive, so the launcher can refuse to swap/repair a build that's in
/// use and react to a launched-session ending.
/// </summary>
public interface IProcessProbe
{
    /// <summary>
    /// Takes an int process id, the same type IGameLauncher.LaunchAsync returns.
    /// </summary>
    bool IsRunning(int processId);

    /// <summary>
    /// True if a process is running from under the given directory or from
    /// <paramref name="primaryExePath"/>. Used to refuse swaps while the game or
    /// a helper is still active in the install.
    /// </summary>
    bool IsAnythingRunningUnder(string directory, string? primaryExePath);

    /// <summary>
    /// Resolves when the given process has exited (or immediately if it's already gone).
    /// </summary>
    Task WaitForExitAsync(int processId, CancellationToken cancellationToken);
}
