namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

using Models;

/// <summary>
/// Loads, saves, and verifies the extracted-files manifest.
/// <para>
/// <see cref="VerifyAsync"/> checks the entries in the manifest against the files under the install
/// root and returns the relative paths of the invalid entries, so they can be repaired.
/// </para>
/// </summary>
public interface IManifestService
{
    /// <summary>
    /// The manifest is nullable, so callers must handle a null result.
    /// </summary>
    Task<FileManifest?> LoadAsync(string manifestPath, CancellationToken cancellationToken);
    Task SaveAsync(FileManifest manifest, string manifestPath, CancellationToken cancellationToken);

    /// <summary>
    /// Progress is optional here; an empty list means no entry was found invalid.
    /// </summary>
    Task<IReadOnlyList<string>> VerifyAsync(FileManifest manifest, string installRoot,
        IProgress<ProgressReport>? progress, CancellationToken cancellationToken);
}
