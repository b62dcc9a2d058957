namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>Why a build was not made available to the user.</summary>
public enum BuildDenialReason
{
    /// <summary>
    /// MissingKey and NoBuild have no AccessReason counterpart; the others share its names.
    /// </summary>
    MissingKey,
    UnknownKey,
    PlaytestDisabled,
    Revoked,
    NoBuild,
    Unknown,
}
