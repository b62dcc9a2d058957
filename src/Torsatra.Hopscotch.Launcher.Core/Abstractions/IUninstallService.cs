namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

using Models;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Removes the game install described by the given install state.
/// </summary>
public interface IUninstallService
{
    /// <summary>
    /// Takes the whole install state rather than a path, so it removes what that state describes.
    /// </summary>
    Task UninstallAsync(InstallState state, CancellationToken cancellationToken);
}
