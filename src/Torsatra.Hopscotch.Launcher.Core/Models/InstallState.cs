/*
 * Records the install root, the installed release and archive, install timing, the last
 * verification, play statistics and any unfinished download. Most fields are nullable, so a new
 * instance holds no install data; PlayCount starts at zero and SchemaVersion at 1.
 */
namespace Torsatra.Hopscotch.Launcher.Core.Models;

public sealed class InstallState
{
    public int SchemaVersion { get; set; } = 1;
    public string? InstallRoot { get; set; }
    public Channel Channel { get; set; }
    public string? InstalledVersion { get; set; }
    public string? InstalledReleaseTag { get; set; }
    public long? InstalledAssetId { get; set; }
    public string? InstalledAssetName { get; set; }
    public string? InstalledZipSha256 { get; set; }
    public long? InstalledZipSize { get; set; }
    public DateTimeOffset? InstallStartedUtc { get; set; }
    public DateTimeOffset? InstallCompletedUtc { get; set; }
    public string? GameExeRelativePath { get; set; }
    public string? ManifestRelativePath { get; set; }
    public DateTimeOffset? LastVerifyUtc { get; set; }
    public VerifyResult? LastVerifyResult { get; set; }
    public DateTimeOffset? LastPlayedUtc { get; set; }
    public int PlayCount { get; set; }
    public PendingDownload? PendingDownload { get; set; }
}

/// <summary>
/// Pairs an in-progress asset with its expected SHA-256, an optional expected size and PartPath; a
/// null ExpectedSize means no size is known.
/// </summary>
public sealed record PendingDownload(
    long AssetId,
    string AssetName,
    string Version,
    string ExpectedSha256,
    long? ExpectedSize,
    string PartPath);
