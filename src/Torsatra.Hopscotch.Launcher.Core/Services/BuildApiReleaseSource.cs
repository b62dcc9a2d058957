using System.Text.Json;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// Thrown by <see cref="BuildApiReleaseSource"/> when the Build API signals a non-recoverable
/// condition (an unparseable version string or a structured denial). Callers can match on
/// <see cref="Reason"/> to pick the right recovery.
/// </summary>
public sealed class ReleaseSourceException(string message) : Exception(message)
{
    /// <summary>Creates an exception carrying the structured denial the Build API returned.</summary>
    public ReleaseSourceException(string message, BuildDenialReason reason)
        : this(message)
    {
        Reason = reason;
    }

    /// <summary>
    /// The structured denial the Build API returned, when this exception was raised for a denial.
    /// <c>null</c> for any other condition (where there is no server denial to classify).
    /// </summary>
    public BuildDenialReason? Reason { get; }
}

/// <summary>
/// Production <see cref="IReleaseSource"/> backed by the TORSATRA Build API's <c>GET /api/v1/build</c>
/// endpoint. A structured <see cref="BuildDenialReason"/> returned by the server is thrown as a
/// <see cref="ReleaseSourceException"/> so the launcher's existing exception path surfaces the
/// denial message.
/// </summary>
public sealed class BuildApiReleaseSource : IReleaseSource
{
    /// <summary>The fixed Windows x64 platform identifier.</summary>
    public const string Platform = LauncherPlatforms.Windows;

    /// <summary>
    /// The trailing slash keeps "v1" in resolved URIs. Without it, the relative "build?..." would
    /// replace the last segment.
    /// </summary>
    private static readonly Uri ApiBase = BuildApiHttpFactory.ApiBase;

    /// <summary>
    /// Case-insensitive binding lets BuildInfo properties match the server's JSON regardless of
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _httpClient;
    private readonly TesterKeyStore _keyStore;
    private readonly FileLogger _logger;

    public BuildApiReleaseSource(HttpClient httpClient, TesterKeyStore keyStore, FileLogger logger)
        : this(httpClient, keyStore, logger, Platform)
    {
    }

    public BuildApiReleaseSource(HttpClient httpClient, TesterKeyStore keyStore, FileLogger logger, string platform)
    {
        // An empty platform would send "platform=" with no value, so it is rejected at
        // construction.
        ArgumentException.ThrowIfNullOrWhiteSpace(platform);
        _httpClient = httpClient;
        _keyStore = keyStore;
        _logger = logger;
        PlatformId = platform;
    }

    /// <inheritdoc />
    public string PlatformId { get; }

    /// <inheritdoc />
    public async Task<ReleaseInfo?> GetLatestAsync(Channel channel, CancellationToken cancellationToken)
    {
        var resolution = await ResolveBuildAsync(cancellationToken).ConfigureAwait(false);
        return Unwrap(resolution);
    }

    /// <inheritdoc />
    public async Task<ReleaseInfo?> GetByTagAsync(string tag, CancellationToken cancellationToken)
    {
        var resolution = await ResolveBuildAsync(cancellationToken).ConfigureAwait(false);
        var info = Unwrap(resolution);
        if (info is null)
        {
            return null;
        }

        // Only the current build can match. "v1.2.0" and "V1.2.0" both match a tag of "1.2.0", and
        // every leading v is stripped. A denial throws inside Unwrap before any tag comparison.
        var normalizedTag = tag.TrimStart('v', 'V');
        return string.Equals(info.Tag, normalizedTag, StringComparison.OrdinalIgnoreCase) ? info : null;
    }

    private ReleaseInfo? Unwrap(BuildResult result)
    {
        // A denial takes precedence; Build is only read when no denial is present.
        if (result.DenialReason is { } denialReason)
        {
            throw new ReleaseSourceException(DenialMessage(denialReason, result.DenialMessage), denialReason);
        }

        return MapToReleaseInfo(result.Build);
    }

    /// <summary>
    /// Calls <c>GET /api/v1/build?platform={id}</c>. When a tester key is configured the request
    /// authenticates via <c>Authorization: Bearer</c>; without a key the same endpoint still
    /// answers but may return a structured denial. A <c>200</c> carries the active build; a
    /// <c>403</c> or <c>404</c> carries a denial body <c>{ available, reason, message }</c> which this
    /// method parses into the returned <see cref="BuildResult"/>.
    /// </summary>
    public async Task<BuildResult> ResolveBuildAsync(CancellationToken cancellationToken)
    {
        // For the default platform the query is "build?platform=win64". Escaping keeps a custom id
        // from breaking the query string.
        var url = new Uri(ApiBase, "build?platform=" + Uri.EscapeDataString(PlatformId));
        // The key is read on every call, so a stored key change applies to the next request.
        using var request = BuildApiHttpFactory.CreateAuthenticatedRequest(HttpMethod.Get, url, ResolveKeyOrNull());

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // Only exactly 200 is a success; other 2xx codes such as 204 fall through to the final
        // throw.
        if (response.StatusCode == System.Net.HttpStatusCode.OK)
        {
            // A 2xx body that fails to deserialize is a protocol failure, not a valid response (a
            // null deserialize result cannot yield a BuildInfo). Map both JsonException and a null
            // body to the same exception type the other non-success branches use, so the launcher's
            // exception path applies uniformly. Non-JSON transport errors are left to propagate.
            BuildInfo? build;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                build = await JsonSerializer.DeserializeAsync<BuildInfo>(stream, JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (JsonException json)
            {
                throw new HttpRequestException(
                    "Build API returned malformed JSON: " + json.Message, json);
            }

            if (build is null)
            {
                throw new HttpRequestException("Build API returned an empty 200 response.");
            }

            return BuildResult.Success(build);
        }

        // Both 403 and 404 carry the structured denial body.
        if (response.StatusCode is System.Net.HttpStatusCode.Forbidden
            or System.Net.HttpStatusCode.NotFound)
        {
            // An empty body makes DeserializeAsync throw JsonException. A literal JSON null gives
            // a null denialBody, which becomes reason Unknown with an empty message.
            BuildDenialDto? denialBody;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                denialBody = await JsonSerializer.DeserializeAsync<BuildDenialDto>(stream, JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (JsonException json)
            {
                throw new HttpRequestException(
                    "Build API returned a malformed denial body: " + json.Message, json);
            }

            // A missing or unrecognized reason still yields a denial (Unknown) rather than an
            // exception.
            var reason = MapDenialReason(denialBody?.RawReason);
            // Only the raw reason code is logged, not the server's message text.
            _logger.Info($"Build API denied the build request (reason: {denialBody?.RawReason ?? "(none)"}).");
            return BuildResult.Denied(reason, denialBody?.Message ?? string.Empty);
        }

        // Every other status, including 401, 5xx and unfollowed 3xx redirects, becomes an
        // HttpRequestException carrying the numeric code.
        throw new HttpRequestException($"Build API request failed with HTTP {(int)response.StatusCode}.");
    }

    /// <summary>
    /// Reads the stored tester key, returning <c>null</c> when none can be loaded. The
    /// <c>GET /build</c> endpoint accepts an unauthenticated request, so an absent key is tolerated
    /// and the request is sent either way.
    /// </summary>
    private string? ResolveKeyOrNull()
    {
        // A failed load yields null, which sends the request without an Authorization header.
        return _keyStore.TryLoad(out var key) ? key : null;
    }

    /// <summary>
    /// Reshapes a platform-scoped <see cref="BuildInfo"/> response into the launcher's internal
    /// <see cref="ReleaseInfo"/> / <see cref="ReleaseAsset"/> record. This translation is the
    /// only place that knows about both shapes.
    /// </summary>
    private ReleaseInfo MapToReleaseInfo(BuildInfo build)
    {
        // A null Version means VersionRaw did not parse. This exception carries no Reason.
        if (build.Version is null)
        {
            throw new ReleaseSourceException(
                $"Build API returned an unparseable version '{build.VersionRaw}'.");
        }

        // For example, version 1.4.0 gives "Hopscotch-win64-1.4.0.zip". Digest has the "sha256:"
        // prefix, while ExpectedSha256 below holds the bare hash.
        var asset = new ReleaseAsset
        {
            // The build response has no asset id; synthesize the zip name
            // (Hopscotch-{platform}-{version}.zip).
            Id = 0,
            Name = $"Hopscotch-{PlatformId}-{build.VersionRaw}.zip",
            Size = build.SizeBytes,
            Digest = $"sha256:{build.Sha256}",
            ContentType = "application/zip",
            ApiUrl = build.DownloadUrl,
        };

        // Tag is VersionRaw unchanged; GetByTagAsync compares against it. Prerelease status comes
        // only from the parsed version.
        return new ReleaseInfo
        {
            Tag = build.VersionRaw,
            Version = build.Version,
            IsPrerelease = build.Version.Prerelease is not null,
            Body = build.Notes,
            PublishedUtc = build.ReleasedAt,
            Assets = [asset],
            SelectedAsset = asset,
            ExpectedSha256 = build.Sha256,
            HashSource = ReleaseHashSource.AssetDigest,
        };
    }

    private string DenialMessage(BuildDenialReason reason, string serverMessage)
    {
        var friendly = reason switch
        {
            BuildDenialReason.MissingKey => "A tester key is required to check for a build.",
            BuildDenialReason.UnknownKey => "That tester key wasn't recognized.",
            BuildDenialReason.PlaytestDisabled => "The playtest isn't currently open.",
            BuildDenialReason.Revoked => "Your tester access has been revoked.",
            BuildDenialReason.NoBuild => $"No build is currently published for platform '{PlatformId}'.",
            _ => "The build server denied the request.",
        };

        // For example, Revoked with server message "expired" gives "Your tester access has been
        // revoked. (expired)".
        return string.IsNullOrEmpty(serverMessage) ? friendly : $"{friendly} ({serverMessage})";
    }

    private static BuildDenialReason MapDenialReason(string? rawReason)
    {
        // Matching is exact and case-sensitive, so "Revoked" maps to Unknown.
        return rawReason switch
        {
            "missing_key" => BuildDenialReason.MissingKey,
            "unknown_key" => BuildDenialReason.UnknownKey,
            "playtest_disabled" => BuildDenialReason.PlaytestDisabled,
            "revoked" => BuildDenialReason.Revoked,
            "no_build" => BuildDenialReason.NoBuild,
            _ => BuildDenialReason.Unknown,
        };
    }

    /// <summary>
    /// Non-200 body shape from the Build API — a structured denial. Parsed into a
    /// <see cref="BuildDenialReason"/> so callers can branch without parsing message text.
    /// </summary>
    private sealed class BuildDenialDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("available")]
        public bool Available { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("reason")]
        public string? RawReason { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
