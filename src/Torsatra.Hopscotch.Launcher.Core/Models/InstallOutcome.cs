/*
 * Names each result an install attempt can end in, pairing a kind with a user-facing message. The
 * factories supply fixed text for cancellation, a running game, a needed restart and completion.
 * They take the caller's text for blocked, hash mismatch and failed cases. Only Completed sets
 * InstalledVersion. Only the numeric InsufficientDiskSpace overload fills RequiredBytes and
 * AvailableBytes.
 */
namespace Torsatra.Hopscotch.Launcher.Core.Models;

public sealed record InstallOutcome(
    InstallOutcomeKind Kind,
    string Message,
    string? InstalledVersion = null,
    long? RequiredBytes = null,
    long? AvailableBytes = null)
{
    public static InstallOutcome Completed(string version) =>
        new(InstallOutcomeKind.Completed, $"Installed {version}.", InstalledVersion: version);

    public static InstallOutcome Blocked(string message) =>
        new(InstallOutcomeKind.Blocked, message);

    public static InstallOutcome GameRunning() =>
        new(InstallOutcomeKind.GameRunning, "Close the game before installing this update, then try again.");

    public static InstallOutcome RestartRequired() =>
        new(InstallOutcomeKind.RestartRequired, "Restart the launcher to finish installing this update.");

    public static InstallOutcome HashMismatch(string message) =>
        new(InstallOutcomeKind.HashMismatch, message);

    public static InstallOutcome InsufficientDiskSpace(long requiredBytes, long availableBytes) =>
        new(
            InstallOutcomeKind.InsufficientDiskSpace,
            $"Not enough free space: this update needs {FormatBytes(requiredBytes)} but only {FormatBytes(availableBytes)} is available.",
            RequiredBytes: requiredBytes,
            AvailableBytes: availableBytes);

    /// <summary>
    /// Leaves RequiredBytes and AvailableBytes null, unlike the numeric overload above.
    /// </summary>
    public static InstallOutcome InsufficientDiskSpace(string message) =>
        new(InstallOutcomeKind.InsufficientDiskSpace, message);

    public static InstallOutcome Cancelled() =>
        new(InstallOutcomeKind.Cancelled, "Installation cancelled.");

    public static InstallOutcome Failed(string message) =>
        new(InstallOutcomeKind.Failed, message);

    /// <summary>
    /// Divides by 1,048,576 and rounds to whole megabytes with the current culture's group
    /// separator, so 2,147,483,648 bytes becomes "2,048 MB" in an en-US culture.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        $"{bytes / (1024.0 * 1024.0):N0} MB";
}
