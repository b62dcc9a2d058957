namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

using System.Threading.Tasks;
using System.Threading;
using Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>Launches the game executable detached and tracks the session via a process probe.</summary>
public interface IGameLauncher
{
    /// <summary>
    /// LaunchAsync yields an int, while StartAsync yields a GameSession; IProcessProbe takes an int
    /// process id.
    /// </summary>
    Task<int> LaunchAsync(string gameExePath, string arguments, CancellationToken cancellationToken);
    /// <summary>
    /// Synchronous; the status tells one match apart from none or several candidates.
    /// </summary>
    ExeDiscoveryResult DiscoverGameExe(string gameDirectory, string preferredRelativePath);
    Task<GameSession> StartAsync(string gameExePath, string arguments, CancellationToken cancellationToken);
}
