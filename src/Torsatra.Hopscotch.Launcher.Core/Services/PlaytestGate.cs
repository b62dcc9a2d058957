using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// Decides whether the current launcher build may go on with the playtest.
///
/// Ordering, <b>deliberately</b> fixed:
/// <list type="number">
///   <item><b>Lifecycle enforcement first</b> — a launcher below
///   <see cref="PlaytestStatus.MinLauncherVersion"/> is told to update, with or without a tester key.</item>
///   <item><b>Tester key</b> — returns <see cref="GateOutcome.RequireKey"/> when no key is stored.</item>
///   <item><b>Server check with the key</b> — <see cref="PlaytestApiClient.CheckAccessAsync"/>. When no
///   answer arrives, a cached allow still inside its grace window (<see cref="AccessCache.IsWithinGrace"/>)
///   is accepted; otherwise access is blocked.</item>
/// </list>
/// A status message from the server is appended to whatever the gate says.
/// </summary>
public sealed class PlaytestGate
{
    /// <summary>The re-check cadence.</summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Floor on any re-check cadence, so an out-of-range interval (e.g. <c>0</c>) can never cause a
    /// tight re-check loop. Pass a configured interval through <see cref="ClampRecheckInterval"/>
    /// before waiting on it.
    /// </summary>
    public static readonly TimeSpan MinimumRecheckInterval = TimeSpan.FromMinutes(1);

    /// <summary>Returns <paramref name="requested"/>, but never below <see cref="MinimumRecheckInterval"/>.</summary>
    public static TimeSpan ClampRecheckInterval(TimeSpan requested)
        => requested < MinimumRecheckInterval ? MinimumRecheckInterval : requested;

    private readonly PlaytestApiClient _apiClient;
    private readonly AccessCache _accessCache;
    private readonly TesterKeyStore _keyStore;
    private readonly IClock _clock;
    private readonly FileLogger _logger;

    public PlaytestGate(PlaytestApiClient apiClient, AccessCache accessCache, TesterKeyStore keyStore, IClock clock, FileLogger logger)
    {
        _apiClient = apiClient;
        _accessCache = accessCache;
        _keyStore = keyStore;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// The status is fetched once and used both for the decision and for the flags. Only Decision,
    /// Message and Reason are carried over from the inner outcome. The two flags stay null when no
    /// status arrived.
    /// </summary>
    public async Task<GateOutcome> EvaluateAsync(SemVer currentLauncherVersion, CancellationToken cancellationToken)
    {
        PlaytestStatus? status = await _apiClient.GetStatusAsync(cancellationToken);
        GateOutcome outcome = await EvaluateInnerAsync(status, currentLauncherVersion, cancellationToken);
        return new GateOutcome
        {
            Decision = outcome.Decision,
            Message = outcome.Message,
            Reason = outcome.Reason,
            DownloadEnabled = status?.DownloadEnabled,
            PlaytestEnabled = status?.PlaytestEnabled,
        };
    }

    /// <summary>
    /// A null status skips the lifecycle check entirely. An unreachable status endpoint never
    /// forces an update; the key check still runs.
    /// </summary>
    private async Task<GateOutcome> EvaluateInnerAsync(PlaytestStatus? status, SemVer currentLauncherVersion, CancellationToken cancellationToken)
    {
        string? broadcastMessage = string.Empty;

        // 1) Lifecycle enforcement counts even WITHOUT a tester key.
        if (status is not null)
        {
            // A null minimum means there is no version floor.
            SemVer? minLauncherVersion = status.MinLauncherVersion;
            if (minLauncherVersion is not null && currentLauncherVersion < minLauncherVersion)
            {
                return GateOutcome.RequireLauncherUpdate(
                    WithBroadcast($"A required update is available (minimum version {minLauncherVersion}). Please update Hopscotch Launcher to continue.", status.Message));
            }

            // The announcement is picked up only once the launcher passes the floor; the update
            // path attaches it directly.
            broadcastMessage = status.Message;
        }

        // 2) Tester key next. No key → RequireKey.
        if (!_keyStore.TryLoad(out string? testerKey) || string.IsNullOrEmpty(testerKey))
        {
            return GateOutcome.RequireKey(
                WithBroadcast("Enter your tester key to continue.", broadcastMessage));
        }

        // 3) Server check with the key.
        AccessResult? access = await _apiClient.CheckAccessAsync(testerKey, cancellationToken);

        // Null is treated as "no answer", which is the only path that consults the grace cache.
        if (access is null)
        {
            return await EvaluateGraceOrBlockAsync(broadcastMessage, cancellationToken);
        }

        if (access.Allowed)
        {
            // This time becomes the grace anchor, so every successful check restarts the window a
            // later unreachable check can fall back on.
            await _accessCache.SaveSuccessAsync(_clock.UtcNow, cancellationToken);
            return GateOutcome.Allow(WithBroadcast(string.Empty, broadcastMessage));
        }

        // Any deny (playtest closed, unknown/revoked key) invalidates the cache — access no longer
        // proven — and always blocks.
        await _accessCache.ClearAsync(cancellationToken);
        // Only the server's raw reason is logged, never the tester key.
        _logger.Info($"Playtest access denied (reason: {access.RawReason}).");

        // Reason values without specific wording fall through to the generic deny line.
        string wording = WordingFor(access.Reason);
        return GateOutcome.Block(WithBroadcast(wording, broadcastMessage), access.Reason);
    }

    /// <summary>Deny wording per <see cref="AccessReason"/>.</summary>
    private static string WordingFor(AccessReason reason) => reason switch
    {
        AccessReason.PlaytestDisabled => "The playtest isn't currently open.",
        AccessReason.UnknownKey => "That tester key wasn't recognized. Please re-enter your tester key.",
        AccessReason.Revoked => "Your tester access has been revoked. Please contact support if you believe this is a mistake.",
        _ => "Access to the playtest was denied.",
    };

    /// <summary>
    /// Handles a check that got no answer: a cached allow still within its grace window carries
    /// access, anything else blocks without a reason.
    /// </summary>
    private async Task<GateOutcome> EvaluateGraceOrBlockAsync(string? broadcastMessage, CancellationToken cancellationToken)
    {
        CachedAccess? cached = await _accessCache.LoadAsync(cancellationToken);
        DateTimeOffset now = _clock.UtcNow;

        // The anchor is the last successful check. Because a deny clears the cache, grace can
        // never override a server deny.
        if (cached is not null && AccessCache.IsWithinGrace(cached.AllowedAtUtc, now))
        {
            return GateOutcome.AllowFromGrace(WithBroadcast("Couldn't reach the playtest server; continuing on a previously verified access check.", broadcastMessage));
        }

        // A null reason distinguishes "couldn't reach the server" from a server deny.
        return GateOutcome.Block(
            WithBroadcast("Couldn't verify playtest access right now. Check your connection and try again.", broadcastMessage),
            null);
    }

    /// <summary>
    /// <paramref name="baseMessage"/> is the primary line; an announcement riding the same response is
    /// appended to it instead of dropped, and stands alone when there is no primary line.
    /// </summary>
    private static string WithBroadcast(string baseMessage, string? broadcastMessage)
    {
        // Example: ("Enter your tester key to continue.", "Servers restart soon.") gives both
        // joined by one space. ("", "Servers restart soon.") gives the announcement alone. Two
        // empty inputs give an empty string.
        if (string.IsNullOrEmpty(broadcastMessage))
        {
            return baseMessage;
        }

        return string.IsNullOrEmpty(baseMessage) ? broadcastMessage : $"{baseMessage} {broadcastMessage}";
    }
}
