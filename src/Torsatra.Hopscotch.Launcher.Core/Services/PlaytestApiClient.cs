using System.Net;
using System.Text.Json;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// The Build API's playtest endpoints. Every failure to get a readable answer gives null, which
/// <see cref="PlaytestGate"/> treats as "no answer"; cancellation reaches the caller.
/// </summary>
public sealed class PlaytestApiClient
{
    private readonly HttpClient _httpClient;
    private readonly FileLogger _logger;

    public PlaytestApiClient(HttpClient httpClient, FileLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary><c>GET playtest/status</c>: the playtest's switches, minimum launcher version and announcement.</summary>
    public Task<PlaytestStatus?> GetStatusAsync(CancellationToken cancellationToken) =>
        GetAsync<PlaytestStatus>("playtest/status", null, cancellationToken);

    /// <summary>
    /// <c>GET playtest/access</c> with the key as a bearer token. A denial comes as a 403 with the
    /// same body shape as an allow.
    /// </summary>
    public Task<AccessResult?> CheckAccessAsync(string testerKey, CancellationToken cancellationToken) =>
        GetAsync<AccessResult>("playtest/access", testerKey, cancellationToken);

    private async Task<T?> GetAsync<T>(string path, string? key, CancellationToken cancellationToken) where T : class
    {
        try
        {
            using var request = BuildApiHttpFactory.CreateAuthenticatedRequest(HttpMethod.Get, new Uri(BuildApiHttpFactory.ApiBase, path), key);
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Forbidden)
            {
                _logger.Warn($"Build API {path} answered HTTP {(int)response.StatusCode}.");
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return await JsonSerializer.DeserializeAsync<T>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _logger.Warn($"Build API {path} could not be reached: {ex.Message}");
            return null;
        }
    }
}
