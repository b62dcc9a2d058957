using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// Keeps the mission-server session token (protected, with the mission URL it belongs to) and this
/// device's id.
/// </summary>
public sealed class MissionSessionStore
{
    private readonly FileLogger _logger;
    private readonly ISecretProtector _protector;
    private readonly string _sessionPath;
    private readonly string _deviceIdPath;

    public MissionSessionStore(FileLogger logger, ISecretProtector protector)
        : this(logger, protector, ProtectedFile.DefaultPath("mission-session.bin"), ProtectedFile.DefaultPath("device-id"))
    {
    }

    internal MissionSessionStore(FileLogger logger, ISecretProtector protector, string sessionPath, string deviceIdPath)
    {
        _logger = logger;
        _protector = protector;
        _sessionPath = sessionPath;
        _deviceIdPath = deviceIdPath;
    }

    /// <summary>The stored token, only when it was saved for <paramref name="missionUrl"/>.</summary>
    public bool TryLoadSession(string missionUrl, [NotNullWhen(true)] out string? token)
    {
        token = null;
        var plaintext = ProtectedFile.Read(_sessionPath, _protector, _logger);
        if (plaintext is null)
        {
            return false;
        }

        try
        {
            var session = JsonSerializer.Deserialize<StoredSession>(plaintext);
            if (session is not null && string.Equals(session.MissionUrl, missionUrl, StringComparison.OrdinalIgnoreCase))
            {
                token = session.Token;
            }
        }
        catch (JsonException ex)
        {
            _logger.Error("The stored mission session is unreadable.", ex);
        }

        return !string.IsNullOrEmpty(token);
    }

    public void SaveSession(string missionUrl, string token) =>
        ProtectedFile.Write(_sessionPath, _protector, JsonSerializer.SerializeToUtf8Bytes(new StoredSession(missionUrl, token)));

    public void ClearSession() => ProtectedFile.Delete(_sessionPath);

    /// <summary>A random id made on first use and kept, so the server can tell this device's sessions apart.</summary>
    public string GetOrCreateDeviceId()
    {
        if (File.Exists(_deviceIdPath))
        {
            var stored = File.ReadAllText(_deviceIdPath).Trim();
            if (stored.Length > 0)
            {
                return stored;
            }
        }

        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(_deviceIdPath)!);
        File.WriteAllText(_deviceIdPath, id);
        return id;
    }

    private sealed record StoredSession(string MissionUrl, string Token);
}
