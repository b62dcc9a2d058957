namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

using Models;

/// <summary>
/// Extracts a release zip into a destination directory, reporting file-level progress and
/// building the in-memory <see cref="FileManifest"/> of the extracted files.
/// </summary>
public interface IArchiveExtractor
{
    /// <summary>
    /// Progress is non-nullable here, so callers must pass a reporter even when they ignore
    /// updates.
    /// </summary>
    Task<FileManifest> ExtractAsync(string zipPath, string destinationDirectory, IProgress<ProgressReport> progress, CancellationToken cancellationToken);
}
