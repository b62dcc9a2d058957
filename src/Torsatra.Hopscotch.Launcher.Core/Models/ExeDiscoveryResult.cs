/*
 * Holds an executable search's status, chosen absolute and relative paths, and every candidate
 * found.
 */
namespace Torsatra.Hopscotch.Launcher.Core.Models;

public sealed record ExeDiscoveryResult(
    ExeDiscoveryStatus Status,
    string? ExePath,
    string? RelativePath,
    IReadOnlyList<string> Candidates);
