/*
 * Computes a file's SHA-256 by streaming it through IncrementalHash in 64 KiB chunks and returns
 * lowercase hex, which the download code compares case-insensitively with the release's digest.
 */
using System.Security.Cryptography;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

public static class HashUtil
{
    /// <summary>
    /// Lowercase hex SHA-256 of a file. <paramref name="progress"/>, when given, receives the bytes
    /// hashed so far.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 16];
        long done = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            done += read;
            // The count is cumulative, so it rises 65536, 131072 and so on, ending at the file's
            // length.
            progress?.Report(done);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
