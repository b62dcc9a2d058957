using System.Text.Json.Serialization;

namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>The 200 body of the Build API's <c>GET build?platform=…</c>: the active build for one platform.</summary>
public sealed class BuildInfo
{
    [JsonPropertyName("version")]
    public string VersionRaw { get; set; } = string.Empty;

    /// <summary><see cref="VersionRaw"/> parsed; null when it is not a semantic version.</summary>
    [JsonIgnore]
    public SemVer? Version => SemVer.ParseOrNull(VersionRaw);

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("released_at")]
    public DateTimeOffset? ReleasedAt { get; set; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }
}

/// <summary>What the build lookup answered: the build, or a structured denial.</summary>
public sealed class BuildResult
{
    private BuildResult(BuildInfo? build, BuildDenialReason? reason, string message)
    {
        Build = build!;
        DenialReason = reason;
        DenialMessage = message;
    }

    /// <summary>The build; only set when <see cref="DenialReason"/> is null.</summary>
    public BuildInfo Build { get; }
    public BuildDenialReason? DenialReason { get; }
    public string DenialMessage { get; }

    public static BuildResult Success(BuildInfo build) => new(build, null, string.Empty);

    public static BuildResult Denied(BuildDenialReason reason, string message) => new(null, reason, message);
}
