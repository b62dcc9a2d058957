/*
 * Downloads a release asset to a ".part" file beside the destination, resuming a part left by an
 * earlier attempt, then checks it against the asset's SHA-256 digest and moves it into place.
 * DownloadAsync sends the request, chooses between appending and rewriting depending on whether
 * the server answered 206, and hands the body to CopyWithProgressAsync, which writes chunks and
 * sends throttled progress. The part file is the only state kept between calls: a failure or
 * cancellation leaves it for the next call to resume, and it is deleted only when its hash does
 * not match.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>The downloaded file's SHA-256 differs from the one the release names.</summary>
public sealed class DownloadHashMismatchException(string assetName, string expected, string actual)
    : IOException($"The download of '{assetName}' is damaged: its SHA-256 is {actual}, expected {expected}.");

/// <summary>
/// Downloads a release asset from its <see cref="ReleaseAsset.ApiUrl"/> (absolute, or relative to the
/// Build API's base address). Bytes go to <c>destination.part</c>; a part left by an earlier attempt is
/// resumed with an HTTP Range request. The finished file is checked against the asset's
/// <c>sha256:</c> digest before it is moved to the destination.
/// </summary>
public sealed class BuildDownloadService : IDownloadService
{
    private readonly HttpClient _httpClient;
    private readonly FileLogger _logger;

    public BuildDownloadService(HttpClient httpClient, FileLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>The partial file a download of <paramref name="destinationPath"/> writes to.</summary>
    public static string PartPath(string destinationPath) => destinationPath + ".part";

    public async Task<string> DownloadAsync(ReleaseAsset asset, string destinationPath, IProgress<ProgressReport> progress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(asset.ApiUrl))
        {
            throw new InvalidOperationException($"No download address is given for '{asset.Name}'.");
        }

        var uri = new Uri(BuildApiHttpFactory.ApiBase, asset.ApiUrl);
        var partPath = PartPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        // Zero when there is no part file, which means the request asks for the whole file.
        long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (existing > 0)
        {
            // An open-ended range ("bytes=existing-") asks only for the bytes the part still
            // lacks.
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        // Reading only the headers first lets the body stream to disk instead of being buffered in
        // memory.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A 416 for a non-empty part means the server has nothing past that offset; nothing is
        // written and the part goes straight to the hash check.
        if (existing > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // The part already holds every byte.
            _logger.Info($"Download of '{asset.Name}' was already complete ({existing} bytes).");
        }
        else
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Download of '{asset.Name}' failed with HTTP {(int)response.StatusCode}.", null, response.StatusCode);
            }

            // Only a 206 means the range was honoured; a 200 sends the file from byte 0, so the
            // count is reset and FileMode.Create overwrites the old part.
            bool resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            if (!resumed)
            {
                existing = 0;
            }

            _logger.Info(resumed ? $"Resuming '{asset.Name}' at byte {existing}." : $"Downloading '{asset.Name}' from {uri}.");
            // Without a known asset size, the total is the bytes already held plus what this
            // response carries: a resume at 40 MB with a Content-Length of 60 MB gives 100 MB.
            long total = asset.Size > 0 ? asset.Size : existing + (response.Content.Headers.ContentLength ?? 0);
            await using var output = new FileStream(partPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await CopyWithProgressAsync(input, output, existing, total, asset.Name, progress, cancellationToken).ConfigureAwait(false);
        }

        var expected = ExpectedSha256(asset);
        if (expected is not null)
        {
            // The verify phase has no byte total, so its counts are zero.
            progress.Report(new ProgressReport(ProgressPhase.Verifying, 0, 0, 0, null, $"Verifying {asset.Name}"));
            var actual = await HashUtil.ComputeSha256Async(partPath, null, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                // A damaged part can't be resumed into a good file, so it goes.
                File.Delete(partPath);
                throw new DownloadHashMismatchException(asset.Name, expected, actual);
            }
        }

        // With no digest to compare, the part is moved into place unchecked.
        File.Move(partPath, destinationPath, overwrite: true);
        return destinationPath;
    }

    /// <summary>The hex digest of a <c>sha256:</c> digest, or null when the asset names none.</summary>
    public static string? ExpectedSha256(ReleaseAsset asset) =>
        asset.Digest is { } digest && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) && digest.Length > 7
            ? digest[7..]
            : null;

    private static async Task CopyWithProgressAsync(Stream input, Stream output, long done, long total, string name, IProgress<ProgressReport> progress, CancellationToken cancellationToken)
    {
        var buffer = new byte[1 << 16];
        var stopwatch = Stopwatch.StartNew();
        long startedAt = done;
        // Negative, so the first chunk is reported at once.
        var lastReport = TimeSpan.FromMilliseconds(-100);
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            done += read;
            // Reports at most about every 100 ms, but always once the count reaches the total.
            if (stopwatch.Elapsed - lastReport >= TimeSpan.FromMilliseconds(100) || done >= total)
            {
                lastReport = stopwatch.Elapsed;
                // The rate counts only bytes fetched in this call, so resumed bytes don't inflate
                // it; 10 MB more in 2 s is 5 MB/s, and 50 MB left gives a 10 s estimate.
                double rate = (done - startedAt) / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
                TimeSpan? eta = total > done && rate > 0 ? TimeSpan.FromSeconds((total - done) / rate) : null;
                progress.Report(new ProgressReport(ProgressPhase.Downloading, done, total, 0, eta, $"Downloading {name}") { BytesPerSecond = rate });
            }
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
