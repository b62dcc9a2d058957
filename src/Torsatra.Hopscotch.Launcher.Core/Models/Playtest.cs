using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>The Build API's <c>GET playtest/status</c> body: the playtest's lifecycle switches.</summary>
public sealed class PlaytestStatus
{
    [JsonPropertyName("playtest_enabled")]
    public bool? PlaytestEnabled { get; set; }

    [JsonPropertyName("download_enabled")]
    public bool? DownloadEnabled { get; set; }

    [JsonPropertyName("min_launcher_version")]
    public string? MinLauncherVersionRaw { get; set; }

    /// <summary>The oldest launcher that may go on; null when none is set or it doesn't parse.</summary>
    [JsonIgnore]
    public SemVer? MinLauncherVersion => SemVer.ParseOrNull(MinLauncherVersionRaw);

    /// <summary>An announcement to show beside whatever the gate says.</summary>
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>The Build API's <c>GET playtest/access</c> body: whether the tester key may play.</summary>
public sealed class AccessResult
{
    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }

    /// <summary>The server's reason code as sent, e.g. <c>unknown_key</c>.</summary>
    [JsonPropertyName("reason")]
    public string? RawReason { get; set; }

    [JsonIgnore]
    public AccessReason Reason => AccessReasonConverter.FromCode(RawReason);
}

/// <summary>Reads and writes <see cref="AccessReason"/> as the server's snake_case reason codes.</summary>
public sealed class AccessReasonConverter : JsonConverter<AccessReason>
{
    private static readonly Dictionary<string, AccessReason> Codes = new(StringComparer.Ordinal)
    {
        ["ok"] = AccessReason.Ok,
        ["playtest_disabled"] = AccessReason.PlaytestDisabled,
        ["unknown_key"] = AccessReason.UnknownKey,
        ["revoked"] = AccessReason.Revoked,
        ["unknown"] = AccessReason.Unknown,
    };

    /// <summary>An unrecognised or missing code is <see cref="AccessReason.Unknown"/>.</summary>
    public static AccessReason FromCode(string? code) =>
        code is not null && Codes.TryGetValue(code, out var reason) ? reason : AccessReason.Unknown;

    public static string ToCode(AccessReason reason) => Codes.First(pair => pair.Value == reason).Key;

    public override AccessReason Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        FromCode(reader.TokenType == JsonTokenType.String ? reader.GetString() : null);

    public override void Write(Utf8JsonWriter writer, AccessReason value, JsonSerializerOptions options) =>
        writer.WriteStringValue(ToCode(value));
}
