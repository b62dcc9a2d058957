using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// Extracts a release zip, refusing every entry that would land outside the destination (an absolute
/// path, <c>..</c>) and every symbolic link that is absolute or climbs with <c>..</c>. The Unix
/// permission bits the archive records are kept, so a bundle's executable stays executable. Each file
/// is hashed as it is written; links are created but left out of the manifest.
/// </summary>
public sealed class SafeZipExtractor : IArchiveExtractor
{
    private const int UnixTypeMask = 0xF000;
    private const int UnixSymlink = 0xA000;
    private const int UnixPermissionMask = 0x1FF;

    public async Task<FileManifest> ExtractAsync(string zipPath, string destinationDirectory, IProgress<ProgressReport> progress, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(root);
        var manifest = new FileManifest();
        using var archive = ZipFile.OpenRead(zipPath);
        long total = archive.Entries.Sum(entry => entry.Length);
        long done = 0;
        var buffer = new byte[1 << 16];
        var stopwatch = Stopwatch.StartNew();
        // Negative, so the first file is reported at once.
        var lastReport = TimeSpan.FromSeconds(-1);

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = ResolveInside(root, entry.FullName);
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            int mode = (entry.ExternalAttributes >> 16) & 0xFFFF;
            if ((mode & UnixTypeMask) == UnixSymlink)
            {
                using var reader = new StreamReader(entry.Open());
                var linkTarget = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                if (Path.IsPathRooted(linkTarget) || linkTarget.Split('/', '\\').Contains(".."))
                {
                    throw new InvalidDataException($"The archive's link '{entry.FullName}' points outside its folder.");
                }

                File.CreateSymbolicLink(target, linkTarget);
                continue;
            }

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (var input = entry.Open())
            await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    size += read;
                }
            }

            if (!OperatingSystem.IsWindows() && (mode & UnixPermissionMask) != 0)
            {
                File.SetUnixFileMode(target, (UnixFileMode)(mode & UnixPermissionMask));
            }

            manifest.Files.Add(new ManifestEntry
            {
                Path = Path.GetRelativePath(root, target),
                Size = size,
                Sha256 = Convert.ToHexStringLower(hash.GetHashAndReset()),
                LastWriteUtc = File.GetLastWriteTimeUtc(target),
            });

            done += size;
            var elapsed = stopwatch.Elapsed;
            if (elapsed - lastReport >= TimeSpan.FromMilliseconds(100) || done >= total)
            {
                lastReport = elapsed;
                double seconds = Math.Max(elapsed.TotalSeconds, 0.001);
                double rate = done / seconds;
                TimeSpan? eta = total > done && rate > 0 ? TimeSpan.FromSeconds((total - done) / rate) : null;
                progress.Report(new ProgressReport(ProgressPhase.Extracting, done, total, manifest.Files.Count / seconds, eta, $"Extracting {entry.Name}"));
            }
        }

        manifest.FileCount = manifest.Files.Count;
        manifest.TotalBytes = done;
        // Taken after the last write, so a quick verify may trust the recorded write times.
        manifest.CreatedUtc = DateTimeOffset.UtcNow;
        return manifest;
    }

    /// <summary>The entry's full path under <paramref name="root"/>; throws when it would land elsewhere.</summary>
    private static string ResolveInside(string root, string entryName)
    {
        var full = Path.GetFullPath(Path.Combine(root, entryName));
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"The archive's entry '{entryName}' points outside its folder.");
        }

        return full;
    }
}
