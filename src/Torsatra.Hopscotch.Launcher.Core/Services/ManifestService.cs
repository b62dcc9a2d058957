/*
 * Saves a per-install file manifest as camel-case JSON in a subfolder of the install root, and
 * checks an install against it. Saving writes a temp file beside the target and then moves it over
 * the target. Verification walks the manifest entries in parallel and sorts each one into missing,
 * modified or fine. It uses a size-and-timestamp shortcut in quick mode and a SHA-256 comparison
 * otherwise. It then scans the disk for files the manifest doesn't list. Progress reports from the
 * parallel workers are serialised and throttled.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

public sealed class ManifestService : IManifestService
{
    public const string ManifestDirectoryName = ".hopscotch";
    private const string ManifestFileName = "manifest.json";

    /// <summary>
    /// Capped at both 4 and the core count, so a 2-core machine verifies 2 files at a time and a
    /// 16-core machine 4.
    /// </summary>
    private readonly int _maxParallelism = Math.Min(4, Environment.ProcessorCount);

    /// <summary>
    /// LoadAsync and SaveAsync share these options, so enums are written and read by name and
    /// property names round-trip in camel case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string GetManifestPath(string installRoot) =>
        Path.Combine(installRoot, ManifestDirectoryName, ManifestFileName);

    public async Task<FileManifest> CreateAsync(string installRoot, FileManifest manifest, CancellationToken cancellationToken)
    {
        await SaveAsync(manifest, GetManifestPath(installRoot), cancellationToken);
        return manifest;
    }

    public async Task<FileManifest?> LoadAsync(string manifestPath, CancellationToken cancellationToken)
    {
        // An absent manifest yields null instead of an exception.
        if (!File.Exists(manifestPath))
        {
            return null;
        }

        await using var stream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return await JsonSerializer.DeserializeAsync<FileManifest>(stream, JsonOptions, cancellationToken);
    }

    public async Task SaveAsync(FileManifest manifest, string manifestPath, CancellationToken cancellationToken)
    {
        var parentDir = Path.GetDirectoryName(manifestPath);
        if (!string.IsNullOrEmpty(parentDir))
        {
            Directory.CreateDirectory(parentDir);
        }

        // The target path is replaced only after the full content has been written and flushed to
        // the sibling temp file, so manifestPath never holds a partly written manifest.
        var tempPath = manifestPath + ".tmp";

        await using (var tempStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(tempStream, manifest, JsonOptions, cancellationToken);
            await tempStream.FlushAsync(cancellationToken);
            // FlushAsync empties the stream's buffer, and Flush(flushToDisk: true) also asks the
            // OS to commit the bytes to storage before the move.
            tempStream.Flush(flushToDisk: true);
        }

        File.Move(tempPath, manifestPath, overwrite: true);
    }

    /// <summary>
    /// Runs in quick mode and merges missing paths, then modified paths, into one list; the extra
    /// files found on disk are not included.
    /// </summary>
    public async Task<IReadOnlyList<string>> VerifyAsync(FileManifest manifest, string installRoot, IProgress<ProgressReport>? progress, CancellationToken cancellationToken)
    {
        var result = await VerifyDetailedAsync(manifest, installRoot, quick: true, progress, cancellationToken);
        var problems = new List<string>(result.Missing.Count + result.Modified.Count);
        problems.AddRange(result.Missing);
        problems.AddRange(result.Modified);
        return problems;
    }

    public async Task<ManifestVerifyResult> VerifyDetailedAsync(FileManifest manifest, string installRoot, bool quick, IProgress<ProgressReport>? progress, CancellationToken cancellationToken)
    {
        var missing = new ConcurrentBag<string>();
        var modified = new ConcurrentBag<string>();

        // A missing file's bytes count as checked, like a modified file's, so completedBytes reaches
        // totalBytes once every entry has been looked at.
        long totalBytes = manifest.Files.Sum(f => f.Size);
        long completedBytes = 0;
        var reportGate = new object();
        var reportStopwatch = Stopwatch.StartNew();

        // Lets a report through at most every 100 ms, except once completedBytes reaches
        // totalBytes, so the final full report always goes out. The lock stops two workers from
        // both passing the check and restarting the stopwatch together.
        void ReportProgress()
        {
            if (progress is null)
            {
                return;
            }

            lock (reportGate)
            {
                if (reportStopwatch.Elapsed.TotalMilliseconds < 100 &&
                    Interlocked.Read(ref completedBytes) < totalBytes)
                {
                    return;
                }

                reportStopwatch.Restart();
                progress.Report(new ProgressReport(
                    ProgressPhase.Verifying,
                    BytesDone: Interlocked.Read(ref completedBytes),
                    BytesTotal: totalBytes,
                    FilesPerSecond: 0,
                    Eta: null,
                    Message: "Verifying install"));
            }
        }

        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = _maxParallelism,
            CancellationToken = cancellationToken
        };

        // The token in options stops new entries from starting on cancellation, and ct is passed
        // on so a hash already running can stop too.
        await Parallel.ForEachAsync(manifest.Files, options, async (entry, ct) =>
        {
            var absolutePath = Path.Combine(installRoot, entry.Path);

            if (!File.Exists(absolutePath))
            {
                missing.Add(entry.Path);
                Interlocked.Add(ref completedBytes, entry.Size);
                ReportProgress();
                return;
            }

            var info = new FileInfo(absolutePath);

            // Accepts a file without reading it when its length and write time equal the recorded
            // ones and the recorded write time is not later than the manifest's creation. For
            // example, Size 1000 with a matching timestamp is counted at once. Any mismatch falls
            // through to the checks below.
            var fastPassValid = quick &&
                info.Length == entry.Size &&
                info.LastWriteTimeUtc == entry.LastWriteUtc.UtcDateTime &&
                entry.LastWriteUtc <= manifest.CreatedUtc;

            if (fastPassValid)
            {
                Interlocked.Add(ref completedBytes, entry.Size);
                ReportProgress();
                return;
            }

            // A length difference alone marks the file modified, so no hash is computed for it in
            // either mode.
            if (info.Length != entry.Size)
            {
                modified.Add(entry.Path);
                Interlocked.Add(ref completedBytes, entry.Size);
                ReportProgress();
                return;
            }

            var hash = await HashUtil.ComputeSha256Async(absolutePath, progress: null, ct).ConfigureAwait(false);
            // The hex digests are compared case-insensitively, so upper- and lower-case encodings
            // of the same hash match.
            if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                modified.Add(entry.Path);
            }

            Interlocked.Add(ref completedBytes, entry.Size);
            ReportProgress();
        }).ConfigureAwait(false);

        // The scan for extra files runs only after every parallel entry check has finished.
        var extraFiles = FindExtraFiles(manifest, installRoot);

        return new ManifestVerifyResult(
            Missing: missing.ToList(),
            Modified: modified.ToList(),
            Extra: extraFiles);
    }

    private static List<string> FindExtraFiles(FileManifest manifest, string installRoot)
    {
        if (!Directory.Exists(installRoot))
        {
            return [];
        }

        // Relative paths are compared case-insensitively. An entry matches only if its Path uses
        // the same separator form that Path.GetRelativePath produces.
        var trackedPaths = new HashSet<string>(
            manifest.Files.Select(f => f.Path),
            StringComparer.OrdinalIgnoreCase);

        var extras = new List<string>();

        // Outside Windows, reparse points such as symbolic links are skipped, so linked
        // directories are not followed. On Windows, the default recursive enumeration is used.
        var files = OperatingSystem.IsWindows()
            ? Directory.EnumerateFiles(installRoot, "*", SearchOption.AllDirectories)
            : Directory.EnumerateFiles(installRoot, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
            });

        foreach (var absolutePath in files)
        {
            var normalized = Path.GetRelativePath(installRoot, absolutePath);

            // Anything under the manifest directory, including the manifest and its .tmp file, is
            // never reported as extra.
            if (normalized.StartsWith(ManifestDirectoryName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                trackedPaths.Contains(normalized))
            {
                continue;
            }

            extras.Add(normalized);
        }

        return extras;
    }
}
