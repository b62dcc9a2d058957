/*
 * Describes one installed build: its channel, version, release asset, archive SHA-256, byte and
 * file totals, and per-file entries in Files. Settable properties with non-null defaults mean a
 * new instance never has null strings or a null Files list, and SchemaVersion starts at 1.
 */
namespace Torsatra.Hopscotch.Launcher.Core.Models;

public sealed class FileManifest
{
    public int SchemaVersion { get; set; } = 1;
    public Channel Channel { get; set; }
    public string Version { get; set; } = string.Empty;
    public string ReleaseTag { get; set; } = string.Empty;
    public long AssetId { get; set; }
    public string AssetName { get; set; } = string.Empty;
    public string ZipSha256 { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    public int FileCount { get; set; }
    public string GameExeRelativePath { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; }
    public List<ManifestEntry> Files { get; set; } = new();
}
