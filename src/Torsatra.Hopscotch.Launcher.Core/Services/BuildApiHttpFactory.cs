namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// Constructs the shared <see cref="HttpClient"/> and request shapes used when talking to the TORSATRA
/// Build API. Centralized so the <c>User-Agent</c>, timeouts, and auth-header form remain identical
/// across callers.
/// </summary>
public static class BuildApiHttpFactory
{
    /// <summary>
    /// The Build API's base address: <c>HOPSCOTCH_BUILD_API_URL</c> when it is set, else production.
    /// It always ends with a slash, so relative paths such as "build?..." keep the "v1" segment.
    /// </summary>
    public static Uri ApiBase { get; } = new(
        (Environment.GetEnvironmentVariable("HOPSCOTCH_BUILD_API_URL") is { Length: > 0 } url ? url : "https://norrenor.com/api/v1/")
        .TrimEnd('/') + "/");

    /// <summary>
    /// Builds the baseline <see cref="HttpClient"/> for Build API calls.
    /// The caller owns the returned client; the handler is created here so it is not double-wrapped.
    /// </summary>
    /// <param name="innerHandler">Optional inner handler (used by tests). When <see langword="null"/> a
    /// default <c>SocketsHttpHandler</c> with <c>AllowAutoRedirect = false</c> and the 20s connect /
    /// 2min pooled-connection timeouts is created.</param>
    public static HttpClient Create(HttpMessageHandler? innerHandler = null)
    {
        // A supplied innerHandler is used as is, so none of the redirect or timeout settings below
        // apply to it. The HttpClient disposes whichever handler it gets.
        var handler = innerHandler ?? new SocketsHttpHandler
        {
            // Redirects are not followed; callers handle a direct response body.
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(20),
        };

        // No overall HttpClient.Timeout; the handler's ConnectTimeout bounds the connect phase and
        // callers bound individual requests through their cancellation tokens.
        var httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"HopscotchLauncher/{assemblyVersion}");
        httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        return httpClient;
    }

    /// <summary>
    /// Builds an authenticated request to a Build API endpoint, matching the existing service's
    /// auth-header pattern (<c>Authorization: Bearer &lt;key&gt;</c>). The caller is responsible for
    /// disposing the returned request.
    /// </summary>
    public static HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, Uri uri, string? key)
    {
        var request = new HttpRequestMessage(method, uri);
        // A null or empty key sends no Authorization header at all, rather than "Bearer" with a
        // blank token.
        if (!string.IsNullOrEmpty(key))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
        }

        return request;
    }
}
