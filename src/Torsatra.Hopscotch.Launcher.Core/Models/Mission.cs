namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>What the launcher shows of the mission sign-in at one moment.</summary>
public sealed record MissionAccountSnapshot(
    MissionSignInState State,
    string? DisplayName,
    bool UsePlatformName,
    string? Reason,
    string StatusText)
{
    public bool IsSignedIn => State == MissionSignInState.SignedIn;
}

/// <summary>The result of an account action the player asked for, with the line to show them.</summary>
public sealed record MissionActionResult(bool Succeeded, string Message);

/// <summary>A one-time login code for the game, or why none could be had.</summary>
public sealed record MissionLaunchCode(string? LoginCode, string? Error);
