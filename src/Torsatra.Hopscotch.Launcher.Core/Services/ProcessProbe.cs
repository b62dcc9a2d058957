using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using System.Diagnostics;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// Real <see cref="IProcessProbe"/>. A process that has already exited or cannot be queried counts
/// as not running.
/// </summary>
public sealed class ProcessProbe : IProcessProbe
{
    private readonly FileLogger _logger;

    public ProcessProbe(FileLogger logger) => _logger = logger;

    public bool IsRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;           // The PID is gone (and not reused yet).
        }
        catch (InvalidOperationException)
        {
            // Per the class rule, a process that cannot be queried counts as not running.
            return false;
        }
    }

    /// <summary>
    /// Returns at once for an unknown PID. Cancellation is not caught and reaches the caller.
    /// </summary>
    public async Task WaitForExitAsync(int processId, CancellationToken cancellationToken)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            return;                 // Already gone — nothing to wait for.
        }

        // Dispose the owning handle either way.
        using (process)
        {
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // No access to the process; `using` still disposes it.
            }
        }
    }

    public bool IsAnythingRunningUnder(string directory, string? primaryExePath)
    {
        // A blank or missing directory counts as nothing running.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return false;
        }

        // The normalized form is used only for the prefix test; the lock layer gets the directory
        // as passed.
        string normalizedDirectory = NormalizeDirectory(directory);

        // Layer 1: a running process whose main image lies inside the install directory.
        if (AnyProcessImageUnder(normalizedDirectory))
        {
            return true;
        }

        // Layer 2: an executable at the top of the install directory cannot be opened exclusively.
        return AnyExecutableLocked(directory, primaryExePath);
    }

    /// <summary>
    /// A trailing separator is required, otherwise a prefix test for <c>install</c> also matches the
    /// sibling <c>install-beta</c>.
    /// </summary>
    private static string NormalizeDirectory(string directory)
    {
        // Example: "C:\Games\install" becomes "C:\Games\install\". An image at
        // "C:\Games\install-beta\game.exe" then fails the prefix test.
        string full = Path.GetFullPath(PathHelper.Plain(directory));

        return full.EndsWith(Path.DirectorySeparatorChar)
            ? full
            : full + Path.DirectorySeparatorChar;
    }

    private bool AnyProcessImageUnder(string normalizedDirectory)
    {
        // This is a snapshot; processes started after this call are not seen.
        Process[] processes = Process.GetProcesses();

        try
        {
            foreach (Process process in processes)
            {
                string? imagePath;
                try
                {
                    imagePath = process.MainModule?.FileName;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    continue;       // Protected, or a 32-bit/64-bit mismatch.
                }
                catch (InvalidOperationException)
                {
                    continue;       // Raced: the process exited between GetProcesses and the query.
                }
                catch (NotSupportedException)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(imagePath))
                {
                    continue;
                }

                string normalizedImage;
                try
                {
                    normalizedImage = Path.GetFullPath(imagePath);
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    continue;
                }

                // Case-insensitive, matching how Windows compares paths.
                if (normalizedImage.StartsWith(normalizedDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Info($"Process {process.ProcessName} ({process.Id}) is running from '{normalizedImage}'.");
                    return true;
                }
            }
        }
        finally
        {
            foreach (Process process in processes)
            {
                // Running in finally, this also covers the early return on a match.
                process.Dispose();  // GetProcesses returns fresh handles the caller must release.
            }
        }

        return false;
    }

    private bool AnyExecutableLocked(string directory, string? primaryExePath)
    {
        foreach (string path in ExecutablesToProbe(directory, primaryExePath))
        {
            if (IsFileLocked(path))
            {
                _logger.Info($"'{path}' could not be opened exclusively; treating the install as in use.");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The primary executable is checked first because it is the one a player would actually run,
    /// then every executable at the top of the install directory.
    /// </summary>
    private static IEnumerable<string> ExecutablesToProbe(string directory, string? primaryExePath)
    {
        // The primary path is not required to lie inside the directory. When it does, the listing
        // below yields it again and it is probed twice.
        if (!string.IsNullOrWhiteSpace(primaryExePath) && File.Exists(primaryExePath))
        {
            yield return primaryExePath;
        }

        List<string> found;
        try
        {
            // The listing is materialized here so enumeration errors surface inside this catch
            // rather than later, while the caller iterates.
            found = [.. Directory.EnumerateFiles(PathHelper.Extended(directory), "*.exe", SearchOption.TopDirectoryOnly)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;            // Unreadable folder: let the process-image layer decide on its own.
        }

        // Yielded after the try/catch: a yield return cannot sit inside a try block that has a catch.
        foreach (string candidate in found)
        {
            yield return candidate;
        }
    }

    /// <summary>
    /// Exclusive access is the signal: a running process holds the image without sharing it.
    /// </summary>
    private static bool IsFileLocked(string path)
    {
        // Read-write is tried first. The read-only fallback runs only when this open fails without
        // a sharing violation.
        if (TryOpenExclusively(path, FileAccess.ReadWrite, out bool sharingViolation))
        {
            return false;
        }

        if (sharingViolation)
        {
            return true;
        }

        // Some protected executables reject a write open even when unlocked; a read-exclusive open
        // is a second opinion, and its sharing-violation result is conclusive in the same way.
        return !TryOpenExclusively(path, FileAccess.Read, out sharingViolation) && sharingViolation;
    }

    /// <param name="sharingViolation">
    /// True when the file is held by another process (the lock signal), as opposed to being
    /// missing or unreadable for some other reason.
    /// </param>
    private static bool TryOpenExclusively(string path, FileAccess access, out bool sharingViolation)
    {
        // Set up front so every catch that doesn't touch it still reports "no lock".
        sharingViolation = false;

        try
        {
            using var stream = new FileStream(PathHelper.Extended(path), FileMode.Open, access, FileShare.None);
            // The stream is disposed immediately, so the probe itself never keeps the file held.
            return true;
        }
        catch (FileNotFoundException)
        {
            // A file deleted between listing and probing counts as unlocked.
            return true;            // No file, nothing to be locked by.
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch (IOException)
        {
            sharingViolation = true;  // ERROR_SHARING_VIOLATION surfaces as a plain IOException.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;           // Inconclusive: a read-only attribute is enough to land here.
        }
    }
}
