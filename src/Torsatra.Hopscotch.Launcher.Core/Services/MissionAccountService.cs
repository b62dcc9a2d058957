/*
 * Keeps the launcher's sign-in state with the mission server and carries out account actions on
 * it. A stored tester key is exchanged for a session token, which is kept in memory and in the
 * session store. Each public operation waits on one semaphore, so sign-in, reconnect, renaming and
 * login-code requests run one at a time. Every state change replaces an immutable snapshot and
 * raises Changed. When an action gets a 401 on its first call, it clears the session, logs in
 * again and retries once.
 */
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

public sealed class MissionAccountService
{
    /// <summary>
    /// Checked against the trimmed name.
    /// </summary>
    public const int MaxDisplayNameLength = 24;

    private readonly MissionApiClient _api;
    private readonly MissionSessionStore _sessions;
    private readonly TesterKeyStore _keys;
    private readonly LauncherConfig _config;
    private readonly FileLogger _logger;
    /// <summary>
    /// Only the public methods wait on this gate, and the private helpers assume it is already
    /// held. SemaphoreSlim is not reentrant, so waiting on it again from inside a helper would
    /// block forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Null means no session in memory. It is changed only while the gate is held.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Volatile so that Snapshot and CanRetrySignIn see the latest published value from any thread
    /// without taking the gate.
    /// </summary>
    private volatile MissionAccountSnapshot _snapshot;
    private volatile bool _retryable;

    public MissionAccountService(MissionApiClient api, MissionSessionStore sessions, TesterKeyStore keys, LauncherConfig config, FileLogger logger)
    {
        _api = api;
        _sessions = sessions;
        _keys = keys;
        _config = config;
        _logger = logger;
        _snapshot = BuildNotSignedIn(reason: null);
    }

    public MissionAccountSnapshot Snapshot => _snapshot;

    /// <summary>
    /// True only while not signed in and when the last failure was marked retryable, such as a
    /// network fault, a 5xx error or a malformed reply.
    /// </summary>
    public bool CanRetrySignIn => !_snapshot.IsSignedIn && _retryable;

    public event EventHandler? Changed;

    public async Task EnsureSignedInAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Returns without contacting the server whenever a token is held and the snapshot says
            // signed in; the token itself is not rechecked here.
            if (_token is not null && _snapshot.IsSignedIn)
            {
                return;
            }

            await SignInCoreAsync(forceLogin: false, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ReconnectAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Dropping both the in-memory token and the stored session before a forced login means
            // neither is reused.
            _token = null;
            _sessions.ClearSession();
            await SignInCoreAsync(forceLogin: true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<MissionActionResult> ChangeDisplayNameAsync(string displayName, CancellationToken cancellationToken)
    {
        // Null counts as empty. The limit applies after trimming, so "  Bob  " counts as 3
        // characters.
        var name = (displayName ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return new MissionActionResult(false, "Enter a display name.");
        }

        if (name.Length > MaxDisplayNameLength)
        {
            return new MissionActionResult(false, $"Display names can be at most {MaxDisplayNameLength} characters.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_token is null && !await SignInCoreAsync(forceLogin: false, cancellationToken).ConfigureAwait(false))
            {
                return new MissionActionResult(false, $"You're not signed in. {_snapshot.Reason}".TrimEnd());
            }

            // At most two calls are made. The second happens only after a 401 on the first
            // followed by a successful fresh login.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var result = await _api.SetNameAsync(_token!, name, _snapshot.UsePlatformName, cancellationToken).ConfigureAwait(false);
                if (result.Succeeded)
                {
                    // If the server echoes a blank name, the name that was sent is kept.
                    var saved = string.IsNullOrWhiteSpace(result.Value!.DisplayName) ? name : result.Value.DisplayName;
                    SetSignedIn(saved, result.Value.UsePlatformName);
                    return new MissionActionResult(true, "Display name saved.");
                }

                if (result.IsUnauthorized && attempt == 0)
                {
                    if (!await RecoverSessionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        return new MissionActionResult(false, $"You're not signed in. {_snapshot.Reason}".TrimEnd());
                    }

                    continue;
                }

                return new MissionActionResult(false, "Couldn't save your name. " + Describe(result.StatusCode, result.Message));
            }

            return new MissionActionResult(false, "Couldn't save your name. Try again in a moment.");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<MissionLaunchCode> GetLaunchLoginCodeAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_token is null && !await SignInCoreAsync(forceLogin: false, cancellationToken).ConfigureAwait(false))
            {
                return new MissionLaunchCode(null, _snapshot.Reason ?? "You're not signed in to the mission server.");
            }

            for (var attempt = 0; attempt < 2; attempt++)
            {
                var result = await _api.CreateLoginCodeAsync(_token!, cancellationToken).ConfigureAwait(false);
                // A success without a login code is treated as an unexpected answer, not as a
                // usable result.
                if (result.Succeeded && !string.IsNullOrWhiteSpace(result.Value!.LoginCode))
                {
                    return new MissionLaunchCode(result.Value.LoginCode, null);
                }

                if (result.IsUnauthorized && attempt == 0)
                {
                    if (!await RecoverSessionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        return new MissionLaunchCode(null, _snapshot.Reason ?? "You're not signed in to the mission server.");
                    }

                    continue;
                }

                return new MissionLaunchCode(
                    null,
                    result.Succeeded ? "The mission server sent an unexpected answer." : Describe(result.StatusCode, result.Message));
            }

            return new MissionLaunchCode(null, "The mission server didn't accept the sign-in. Try again in a moment.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called with the gate already held; it forces a new login with the key instead of
    /// revalidating the old token.
    /// </summary>
    private Task<bool> RecoverSessionAsync(CancellationToken cancellationToken)
    {
        _token = null;
        _sessions.ClearSession();
        return SignInCoreAsync(forceLogin: true, cancellationToken);
    }

    private async Task<bool> SignInCoreAsync(bool forceLogin, CancellationToken cancellationToken)
    {
        // Without a key, the session is cleared and no retry is offered, because only entering a
        // key can change the outcome.
        if (!_keys.TryLoad(out var key) || string.IsNullOrWhiteSpace(key))
        {
            _token = null;
            _sessions.ClearSession();
            SetNotSignedIn("Enter your tester key to sign in.", canRetry: false);
            return false;
        }

        // Published before any network call, so listeners can show progress while the login runs.
        SetSigningIn();

        try
        {
            var missionUrl = MissionEndpoint.Resolve(_config);

            // A non-forced sign-in first tries the in-memory token, or else the session stored for
            // this server URL, and checks it with GetMeAsync.
            if (!forceLogin)
            {
                var existing = _token;
                if (existing is null)
                {
                    _sessions.TryLoadSession(missionUrl, out existing);
                }

                if (existing is not null)
                {
                    var me = await _api.GetMeAsync(existing, cancellationToken).ConfigureAwait(false);
                    if (me.Succeeded)
                    {
                        _token = existing;
                        SetSignedIn(me.Value!.DisplayName, me.Value.UsePlatformName);
                        return true;
                    }

                    // Only a 401 falls through to a fresh login. Other failures stop here as
                    // retryable and leave the stored session in place.
                    if (!me.IsUnauthorized)
                    {
                        _token = null;
                        SetNotSignedIn(Describe(me.StatusCode, me.Message), canRetry: true);
                        return false;
                    }

                    _token = null;
                    _sessions.ClearSession();
                }
            }

            var login = await _api.LoginAsync(key, _sessions.GetOrCreateDeviceId(), string.Empty, cancellationToken).ConfigureAwait(false);
            if (!login.Succeeded)
            {
                // Faults and 5xx errors are retryable; a 4xx such as a rejected key is not.
                var retry = login.IsFault || login.StatusCode >= 500;
                SetNotSignedIn(Describe(login.StatusCode, login.Message), canRetry: retry);
                return false;
            }

            if (string.IsNullOrEmpty(login.Value!.SessionToken))
            {
                SetNotSignedIn("The mission server sent an unexpected answer.", canRetry: true);
                return false;
            }

            _token = login.Value.SessionToken;
            _sessions.SaveSession(missionUrl, _token);
            SetSignedIn(login.Value.DisplayName, login.Value.UsePlatformName);
            return true;
        }
        catch
        {
            // Any exception, including cancellation, resets the state to not signed in and
            // retryable before it propagates, so the snapshot does not stay in SigningIn.
            _token = null;
            SetNotSignedIn(reason: null, canRetry: true);
            throw;
        }
    }

    private void SetSigningIn()
    {
        Publish(new MissionAccountSnapshot(MissionSignInState.SigningIn, null, false, null, "Signing in…"), retryable: false);
    }

    private void SetSignedIn(string? displayName, bool usePlatformName)
    {
        var name = displayName?.Trim();
        var status = string.IsNullOrEmpty(name) ? "Signed in" : "Signed in as " + name;

        Publish(new MissionAccountSnapshot(MissionSignInState.SignedIn, name, usePlatformName, null, status), retryable: false);
    }

    private void SetNotSignedIn(string? reason, bool canRetry)
    {
        if (reason is not null)
        {
            _logger.Info("Mission sign-in not in place: " + reason);
        }

        Publish(BuildNotSignedIn(reason), canRetry);
    }

    private static MissionAccountSnapshot BuildNotSignedIn(string? reason)
    {
        return new MissionAccountSnapshot(
            MissionSignInState.NotSignedIn,
            null,
            false,
            reason,
            string.IsNullOrWhiteSpace(reason) ? "Not signed in" : "Not signed in — " + reason);
    }

    /// <summary>
    /// Each call to Publish happens inside the gate, so Changed handlers run while it is held. A
    /// handler that waits synchronously on a gated method would therefore block.
    /// </summary>
    private void Publish(MissionAccountSnapshot snapshot, bool retryable)
    {
        _retryable = retryable;
        _snapshot = snapshot;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A status of 0 means no response arrived. Otherwise the server's own message wins, so a 503
    /// with no message becomes the generic server-problem text.
    /// </summary>
    private static string Describe(int statusCode, string? serverMessage)
    {
        if (statusCode == 0)
        {
            return "Couldn't reach the mission server.";
        }

        if (!string.IsNullOrWhiteSpace(serverMessage))
        {
            return serverMessage.Trim();
        }

        return statusCode switch
        {
            401 => "Your tester key wasn't accepted.",
            403 => "Your account isn't allowed to play right now.",
            429 => "Too many attempts. Wait a minute and try again.",
            >= 500 => "The mission server had a problem. Try again in a minute.",
            _ => $"The mission server refused the request (HTTP {statusCode}).",
        };
    }
}
