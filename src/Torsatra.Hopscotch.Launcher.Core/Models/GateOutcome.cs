namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>
/// Result of the download/play gate. <see cref="Decision"/> says what the current primary button
/// should do; <see cref="Message"/> is a human-readable string the UI surfaces to testers.
/// </summary>
public sealed class GateOutcome
{
    public required GateDecision Decision { get; init; }
    public required string Message { get; init; }
    /// <summary>Optional reason attached to a <see cref="GateDecision.Block"/> decision.</summary>
    public AccessReason? Reason { get; init; }
    /// <summary>
    /// Null means the flag was not set, and none of the factories below set it.
    /// </summary>
    public bool? DownloadEnabled { get; init; }
    public bool? PlaytestEnabled { get; init; }

    /// <summary>
    /// The only factory whose message has a default, an empty string.
    /// </summary>
    public static GateOutcome Allow(string message = "") => new()
    {
        Decision = GateDecision.Allow,
        Message = message
    };

    public static GateOutcome AllowFromGrace(string message) => new()
    {
        Decision = GateDecision.AllowFromGrace,
        Message = message
    };

    /// <summary>
    /// The only factory that can attach a Reason.
    /// </summary>
    public static GateOutcome Block(string message, AccessReason? reason = null) => new()
    {
        Decision = GateDecision.Block,
        Message = message,
        Reason = reason
    };

    public static GateOutcome RequireKey(string message) => new()
    {
        Decision = GateDecision.RequireKey,
        Message = message
    };

    public static GateOutcome RequireLauncherUpdate(string message) => new()
    {
        Decision = GateDecision.RequireLauncherUpdate,
        Message = message
    };
}
