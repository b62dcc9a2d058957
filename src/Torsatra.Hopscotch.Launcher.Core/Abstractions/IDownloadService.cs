namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

using Models;
using System.Net.Http;

/// <summary>Downloads one release asset to disk, resuming a partial file, and verifying its SHA-256.</summary>
public interface IDownloadService
{
    /// <summary>
    /// Unlike self-update's optional progress parameter, this one is non-nullable, so callers must
    /// always supply one.
    /// </summary>
    Task<string> DownloadAsync(ReleaseAsset asset, string destinationPath, IProgress<ProgressReport> progress, CancellationToken cancellationToken);
}
