namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

using Models;

/// <summary>
/// Selects the release for a channel (Playtest / Beta), either the latest one or the one with a given tag.
/// </summary>
public interface IReleaseSource
{
    Task<ReleaseInfo?> GetLatestAsync(Channel channel, CancellationToken cancellationToken);
    /// <summary>
    /// Tag lookup takes no channel, unlike GetLatestAsync; both results are nullable.
    /// </summary>
    Task<ReleaseInfo?> GetByTagAsync(string tag, CancellationToken cancellationToken);
}
