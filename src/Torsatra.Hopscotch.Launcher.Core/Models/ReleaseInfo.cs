namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>A release of the game (or of the launcher) and the asset chosen for this platform.</summary>
public sealed class ReleaseInfo
{
    public required string Tag { get; init; }
    public required SemVer Version { get; init; }
    public bool IsPrerelease { get; init; }
    public string? Body { get; init; }
    public DateTimeOffset? PublishedUtc { get; init; }
    public IReadOnlyList<ReleaseAsset> Assets { get; init; } = [];
    public ReleaseAsset? SelectedAsset { get; init; }
    /// <summary>Bare lowercase hex SHA-256 of <see cref="SelectedAsset"/>.</summary>
    public string? ExpectedSha256 { get; init; }
    public ReleaseHashSource HashSource { get; init; }
}

/// <summary>One downloadable file of a release.</summary>
public sealed class ReleaseAsset
{
    public long Id { get; init; }
    public required string Name { get; init; }
    public long Size { get; init; }
    /// <summary>Digest in <c>algorithm:hex</c> form, e.g. <c>sha256:…</c>.</summary>
    public string? Digest { get; init; }
    public string? ContentType { get; init; }
    /// <summary>Where the asset is downloaded from.</summary>
    public string? ApiUrl { get; init; }
}
