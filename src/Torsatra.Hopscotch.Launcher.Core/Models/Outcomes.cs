namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>Result of verifying the installed build against its manifest.</summary>
public sealed record VerifyOutcome(
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Modified,
    IReadOnlyList<string> Extra)
{
    public bool IsHealthy => Missing.Count == 0 && Modified.Count == 0;
}

public sealed record UninstallOutcome(UninstallOutcomeKind Kind, string Message);

/// <summary>
/// <see cref="ProcessId"/> is set when the game was launched; <see cref="GateDecision"/> when the gate
/// blocked it.
/// </summary>
public sealed record LaunchOutcome(
    LaunchOutcomeKind Kind,
    string Message,
    int? ProcessId = null,
    GateDecision? GateDecision = null);

public sealed record SelfUpdateOutcome(SelfUpdateOutcomeKind Kind, string Message)
{
    /// <summary>True when the installer was started and the launcher should quit for it.</summary>
    public bool InstallerStarted => Kind == SelfUpdateOutcomeKind.InstallerStarted;
}
