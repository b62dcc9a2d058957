/*
 * Maps the launcher manifest JSON onto properties, with JsonPropertyName attributes binding
 * snake_case keys such as size_bytes and min_launcher_version.
 */
using System.Text.Json.Serialization;

namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>
/// Payload of <c>GET /api/launcher/manifest</c>.
/// </summary>
public sealed class LauncherManifest
{
    [JsonPropertyName("available")]
    public bool Available { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("released_at")]
    public DateTimeOffset? ReleasedAt { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("min_launcher_version")]
    public string? MinLauncherVersion { get; set; }

    /// <summary>
    /// Nullable, so a missing download_enabled key stays null instead of reading as false;
    /// SizeBytes, by contrast, becomes 0 when its key is absent.
    /// </summary>
    [JsonPropertyName("download_enabled")]
    public bool? DownloadEnabled { get; set; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }
}
