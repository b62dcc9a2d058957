namespace Torsatra.Hopscotch.Launcher.Core.Models;

using System.Text.Json.Serialization;

/// <summary>Why access to the playtest was granted or refused.</summary>
[JsonConverter(typeof(AccessReasonConverter))]
public enum AccessReason
{
    /// <summary>
    /// Serialized through AccessReasonConverter, so renaming members may change the JSON form.
    /// </summary>
    Ok,
    PlaytestDisabled,
    UnknownKey,
    Revoked,
    Unknown,
}
