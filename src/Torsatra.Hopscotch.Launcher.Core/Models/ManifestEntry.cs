namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>One file of a build, relative to the build tree's root.</summary>
public sealed class ManifestEntry
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public DateTimeOffset LastWriteUtc { get; set; }
}

/// <summary>Files that are missing, differ from the manifest, or are not in it.</summary>
public sealed record ManifestVerifyResult(
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Modified,
    IReadOnlyList<string> Extra);
