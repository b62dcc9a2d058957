using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Game;
using Torsatra.Hopscotch.Launcher.Mac.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Torsatra.Hopscotch.Launcher.Mac.ViewModels;

/// <summary>
/// The main window's state and commands: drives the install/update/play primary action,
/// handles the tester-key gate, and surfaces launcher self-updates.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IInstallOrchestrator _orchestrator;
    private readonly LauncherConfig _config;
    private readonly TesterKeyStore _testerKeyStore;
    private readonly MissionAccountService _account;
    private readonly ISelfUpdateService _selfUpdate;
    private readonly FileLogger _logger;
    private readonly MacGameLauncher _gameLauncher;
    private readonly IProcessProbe _processProbe;
    private CancellationTokenSource? _operationCts;
    private DispatcherTimer? _backgroundTimer;
    /// <summary>
    /// Starting in Busy keeps the primary action disabled until the first evaluation lands.
    /// </summary>
    private LauncherAction _action = LauncherAction.Busy;
    private EvaluateOutcome? _lastAppliedOutcome;
    private int _refreshesInFlight;
    private int _refreshVersion;
    private bool _gameRunning;
    private readonly MacPlayerData _playerData;
    /// <summary>
    /// Set while the required-update notice is on screen; ApplyOutcome clears the notice only while
    /// this is set.
    /// </summary>
    private bool _requiredUpdateNoticeShown;
    private static readonly TimeSpan BackgroundCheckInterval = TimeSpan.FromSeconds(60);
    private const string RequiredUpdateNotice =
        "This launcher is out of date and needs to update before you can continue.";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isActionEnabled;

    [ObservableProperty]
    private bool _canUpdateLauncher;

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private bool _isInstalled;

    [ObservableProperty]
    private bool _isStatusError;

    [ObservableProperty]
    private bool _needsTesterKey;

    [ObservableProperty]
    private string _actionButtonText = "…";

    [ObservableProperty]
    private string _statusText = "Checking…";

    [ObservableProperty]
    private string _versionText = string.Empty;

    [ObservableProperty]
    private string _accountText = string.Empty;

    [ObservableProperty]
    private string _launcherNotice = string.Empty;

    [ObservableProperty]
    private string _progressDetail = string.Empty;

    public MainViewModel(
        IInstallOrchestrator orchestrator,
        LauncherConfig config,
        TesterKeyStore testerKeyStore,
        MissionAccountService account,
        ISelfUpdateService selfUpdate,
        MacGameLauncher gameLauncher,
        IProcessProbe processProbe,
        MacPlayerData playerData,
        FileLogger logger)
    {
        _orchestrator = orchestrator;
        _config = config;
        _testerKeyStore = testerKeyStore;
        _account = account;
        _selfUpdate = selfUpdate;
        _gameLauncher = gameLauncher;
        _processProbe = processProbe;
        _playerData = playerData;
        _logger = logger;
        // Read once here; later changes arrive through Changed.
        _accountText = _account.Snapshot.StatusText;
        _account.Changed += OnAccountChanged;
    }

    /// <summary>
    /// Raised when the game process has been started, so the UI can minimize.
    /// </summary>
    public event EventHandler? GameStarted;

    /// <summary>
    /// Raised when a running game process exits, so the UI can restore itself.
    /// </summary>
    public event EventHandler? GameExited;

    /// <summary>
    /// Raised when play is blocked on the tester-key gate and the inline prompt should
    /// appear.
    /// </summary>
    public event EventHandler? TesterKeyRequested;

    /// <summary>
    /// Starts a background mission sign-in, runs the first evaluation, then starts the
    /// background check loop.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Not awaited, so the first evaluation doesn't wait on sign-in; SignInInBackgroundAsync
        // catches and logs its own failures.
        SignInInBackgroundAsync();
        await RefreshAsync();
        StartBackgroundChecks();
    }

    /// <summary>
    /// Mission sign-in, run in the background. Failures are logged and never block the UI
    /// action that triggered it.
    /// </summary>
    private async Task SignInInBackgroundAsync(bool reconnect = false)
    {
        try
        {
            if (reconnect)
                await _account.ReconnectAsync(CancellationToken.None);
            else
                await _account.EnsureSignedInAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.Error("Mission sign-in failed unexpectedly", ex);
        }
    }

    /// <summary>Updates the account line on the UI thread.</summary>
    private void OnAccountChanged(object? sender, EventArgs e)
    {
        // Posted so the property changes on the UI thread whichever thread raised Changed.
        Dispatcher.UIThread.Post(() => AccountText = _account.Snapshot.StatusText);
    }

    /// <summary>Detaches the account subscription and stops the background checks.</summary>
    public void Shutdown()
    {
        // Unsubscribed before the timer check, so this also happens when no timer was started.
        _account.Changed -= OnAccountChanged;

        if (_backgroundTimer is null)
            return;

        _backgroundTimer.Stop();
        _backgroundTimer.Tick -= OnBackgroundTick;
        // Nulled so StartBackgroundChecks can create a fresh timer later.
        _backgroundTimer = null;
    }

    /// <summary>
    /// Starts the one-minute background check loop (idempotent).
    /// </summary>
    private void StartBackgroundChecks()
    {
        if (_backgroundTimer is not null)
            return;

        _backgroundTimer = new DispatcherTimer { Interval = BackgroundCheckInterval };
        _backgroundTimer.Tick += OnBackgroundTick;
        _backgroundTimer.Start();
    }

    /// <summary>
    /// async void because it is an event handler; QuietCheckAsync catches its own exceptions, so
    /// nothing escapes to the dispatcher.
    /// </summary>
    private async void OnBackgroundTick(object? sender, EventArgs e)
    {
        // A rejected (or previously unverifiable) session re-checks at most once per tick —
        // deliberately outside the action-busy guard so a late/expired sign-in retries while
        // updates are downloading or the game is running.
        if (_account.CanRetrySignIn)
        {
            _ = SignInInBackgroundAsync();
        }

        // Skipped while busy, while a game runs or while any refresh is running, so a quiet check
        // never overlaps another evaluation.
        if (IsBusy || _gameRunning || _refreshesInFlight > 0)
            return;

        await QuietCheckAsync();
    }

    /// <summary>
    /// Performs one background check and applies the result only when the install state it
    /// describes still differs from what's on screen.
    /// </summary>
    private async Task QuietCheckAsync()
    {
        // Every full RefreshAsync bumps _refreshVersion, so a changed value after the await means
        // a newer refresh already rendered and this result is stale.
        var versionAtStart = _refreshVersion;
        _refreshesInFlight++;

        try
        {
            var outcome = await _orchestrator.EvaluateAsync(CancellationToken.None);

            // Also dropped if an install/play action or a game session began while the evaluation
            // was awaited.
            if (versionAtStart != _refreshVersion || IsBusy || _gameRunning)
                return;

            // An outcome equal to the last one applied is skipped, so an unchanged state doesn't
            // overwrite the status line every minute.
            if (outcome == _lastAppliedOutcome)
                return;

            ApplyOutcome(outcome, preserveStatus: false);
        }
        catch (Exception ex)
        {
            _logger.Warn("Background update check failed: " + ex.Message);
        }
        finally
        {
            _refreshesInFlight--;
        }
    }

    private async Task RefreshAsync(bool preserveStatus = false)
    {
        // Invalidates any quiet check already in flight.
        _refreshVersion++;
        // Nonzero blocks the background tick and makes CheckForUpdatesAsync wait; the finally
        // always decrements it.
        _refreshesInFlight++;

        IsActionEnabled = false;
        ActionButtonText = "…";

        if (!preserveStatus)
            StatusText = "Checking for updates…";

        try
        {
            var outcome = await _orchestrator.EvaluateAsync(CancellationToken.None);
            ApplyOutcome(outcome, preserveStatus);
        }
        catch (Exception ex)
        {
            _logger.Error("Evaluate failed", ex);
            StatusText = "Couldn't determine install state — see the log for details.";
            ActionButtonText = "RETRY";
            IsActionEnabled = true;
            // PrimaryActionAsync sends every action except Play to InstallOrUpdateAsync, so RETRY
            // runs that path.
            _action = LauncherAction.Install;
            // Cleared so the next quiet check's result can't compare equal and is always applied.
            _lastAppliedOutcome = null;
        }
        finally
        {
            _refreshesInFlight--;
        }
    }

    /// <summary>
    /// Renders an evaluation outcome.
    /// </summary>
    private void ApplyOutcome(EvaluateOutcome outcome, bool preserveStatus)
    {
        // Kept for QuietCheckAsync's equality check.
        _lastAppliedOutcome = outcome;
        _action = outcome.Action;
        IsInstalled = outcome.IsInstalled;
        NeedsTesterKey = outcome.RequiresTesterKey;

        // With preserveStatus, the error flag and text left by the operation that just finished
        // stay on screen.
        if (!preserveStatus)
            IsStatusError = false;

        // Latch the gate-driven launcher-update notice: once shown, keep it visible until an
        // evaluation stops requiring an update, so a later background refresh can't wipe the
        // game-launch gate message.
        if (outcome.RequiresLauncherUpdate)
        {
            LauncherNotice = RequiredUpdateNotice;
            CanUpdateLauncher = true;
            _requiredUpdateNoticeShown = true;
        }
        else if (_requiredUpdateNoticeShown)
        {
            LauncherNotice = string.Empty;
            CanUpdateLauncher = false;
            _requiredUpdateNoticeShown = false;
        }

        // The default arm also covers Busy; the button is disabled for that state below.
        ActionButtonText = _action switch
        {
            LauncherAction.Install => "INSTALL",
            LauncherAction.Update => "UPDATE",
            LauncherAction.Play => "PLAY",
            LauncherAction.Repair => "REPAIR",
            LauncherAction.ResumeDownload => "RESUME",
            LauncherAction.ResumeInstall => "RESUME",
            LauncherAction.Error => "UNAVAILABLE",
            _ => "PLAY",
        };

        if (_action == LauncherAction.Error)
            IsStatusError = true;

        if (!preserveStatus && outcome.RequiresTesterKey)
            IsStatusError = true;

        if (!preserveStatus)
        {
            // Engine messages are shown verbatim; DescribeAction is only the fallback for a
            // null message.
            StatusText = outcome.IsOffline
                ? "Couldn't check for updates — you can still play."
                : outcome.Message ?? DescribeAction(_action);
        }

        VersionText = BuildVersionText();

        // Busy and Error are the only states that leave the primary action disabled.
        IsActionEnabled = _action != LauncherAction.Busy &&
                          _action != LauncherAction.Error;
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // Nothing to do while an install/play action runs; otherwise wait out any in-flight
        // refresh, then surface a visible "Checking for updates…" line before evaluating.
        if (IsBusy)
            return;
        // Polls every 100 ms with no timeout; it relies on each refresh decrementing the counter
        // in its finally.
        while (_refreshesInFlight > 0)
            await Task.Delay(100);

        StatusText = "Checking for updates…";
        IsStatusError = false;
        await RefreshAsync();
    }

    private static string DescribeAction(LauncherAction action) => action switch
    {
        LauncherAction.Install => "Not installed yet.",
        LauncherAction.Update => "An update is available.",
        LauncherAction.Repair => "Some files need repairing.",
        LauncherAction.ResumeDownload => "A download was interrupted.",
        LauncherAction.ResumeInstall => "An install was interrupted.",
        _ => "Up to date.",
    };

    private string BuildVersionText()
    {
        // The channel enum's name in lowercase.
        var channelName = _config.Channel.ToString().ToLowerInvariant();
        return $"Project Hopscotch · {channelName}";
    }

    [RelayCommand]
    private async Task PrimaryActionAsync()
    {
        if (_action == LauncherAction.Play)
        {
            await PlayAsync();
            return;
        }

        await InstallOrUpdateAsync();
    }

    private async Task InstallOrUpdateAsync()
    {
        // One source per install; Cancel reaches only this operation and is a no-op once it's
        // null.
        _operationCts = new CancellationTokenSource();
        IsBusy = true;
        IsActionEnabled = false;
        ProgressValue = 0;
        ProgressDetail = string.Empty;

        var progress = new Progress<ProgressReport>(OnProgress);
        var keepStatus = false;

        try
        {
            var outcome = await _orchestrator.InstallOrUpdateAsync(progress, _operationCts.Token);
            StatusText = outcome.Message;
            IsStatusError = outcome.Kind != InstallOutcomeKind.Completed;
            // Only a failure keeps its message through the refresh that follows; success and
            // cancel are re-rendered.
            keepStatus = IsStatusError;
            _logger.Info($"Install outcome: {outcome.Kind} - {outcome.Message}");
        }
        catch (OperationCanceledException)
        {
            StatusText = "Cancelled. Your progress was kept — press RESUME to continue.";
            _logger.Info("Install cancelled by the user.");
        }
        catch (Exception ex)
        {
            _logger.Error("Install failed", ex);
            StatusText = "Install failed: " + ex.Message;
            IsStatusError = true;
            keepStatus = true;
        }
        finally
        {
            // IsBusy is cleared before the refresh, and RefreshAsync raises _refreshesInFlight
            // before its first await, so no background tick slips in between.
            IsBusy = false;
            ProgressValue = 0;
            ProgressDetail = string.Empty;
            // Nulled after disposal so a late Cancel never touches a disposed source.
            _operationCts?.Dispose();
            _operationCts = null;
            await RefreshAsync(keepStatus);
        }
    }

    private async Task PlayAsync()
    {
        // IsBusy isn't set here; the background guard relies on _gameRunning, which is set only
        // after a successful launch that reports a process id.
        IsActionEnabled = false;

        try
        {
            var outcome = await _orchestrator.PlayAsync(CancellationToken.None);
            StatusText = outcome.Message;
            IsStatusError = outcome.Kind != LaunchOutcomeKind.Launched;
            _logger.Info($"Launch outcome: {outcome.Kind} - {outcome.Message}");

            switch (outcome.Kind)
            {
                case LaunchOutcomeKind.Launched:
                    GameStarted?.Invoke(this, EventArgs.Empty);
                    // Without a process id nothing watches the game, so GameExited is never raised
                    // for this launch.
                    if (outcome.ProcessId is { } processId)
                    {
                        _gameRunning = true;
                        // Not awaited; WatchGameAsync catches its own exceptions and always
                        // refreshes afterwards.
                        _ = WatchGameAsync(processId);
                    }
                    break;
                case LaunchOutcomeKind.Blocked:
                    if (outcome.GateDecision == GateDecision.RequireKey)
                    {
                        TesterKeyRequested?.Invoke(this, EventArgs.Empty);
                    }

                    if (outcome.GateDecision == GateDecision.RequireLauncherUpdate)
                    {
                        // Same latch as ApplyOutcome, so the next evaluation that no longer
                        // requires an update clears it.
                        LauncherNotice = RequiredUpdateNotice;
                        CanUpdateLauncher = true;
                        _requiredUpdateNoticeShown = true;

                        // When self-update is off, the notice and the update button remain for the
                        // user to act on.
                        if (_config.LauncherSelfUpdate)
                        {
                            await RunLauncherUpdateAsync();
                        }
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Launch failed", ex);
            StatusText = "Couldn't start the game: " + ex.Message;
            IsStatusError = true;
        }
        finally
        {
            // _gameRunning deliberately stays set until the watch task detects the exit and
            // clears it.
            IsActionEnabled = true;
        }
    }

    /// <summary>
    /// Waits for the launched game process to exit and restores the window afterwards.
    /// </summary>
    private async Task WatchGameAsync(int processId)
    {
        try
        {
            int? exitCode = null;

            // An owned session yields an exit code and is disposed after the wait; the probe path
            // leaves exitCode null.
            if (_gameLauncher.TryTakeSession(processId, out var session))
            {
                using (session)
                {
                    exitCode = await session.WaitForExitAsync(CancellationToken.None);
                }
            }
            else
            {
                // No owned Process handle — poll liveness instead.
                await _processProbe.WaitForExitAsync(processId, CancellationToken.None);
            }

            GameExited?.Invoke(this, EventArgs.Empty);
            // A null (unknown) or zero exit code both count as a clean exit.
            StatusText = exitCode is null or 0
                ? "Up to date."
                : $"The game closed unexpectedly (exit code {exitCode}).";
        }
        catch (Exception ex)
        {
            _logger.Error("Watching the game process failed", ex);
            GameExited?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // Cleared on the failure paths too, or the quiet checks stay suspended for the
            // session.
            _gameRunning = false;

            try
            {
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                _logger.Error("Refresh after the game exited failed", ex);
            }
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        _operationCts?.Cancel();
    }

    /// <summary>
    /// Surfaces the result of a silent background self-update. Installer-started and
    /// up-to-date outcomes stay silent; every other outcome shows its message with the button.
    /// </summary>
    /// <param name="outcome">The background self-update outcome, or <c>null</c> for none.</param>
    public void ApplyLauncherUpdateOutcome(SelfUpdateOutcome? outcome)
    {
        if (outcome is null)
            return;

        switch (outcome.Kind)
        {
            case SelfUpdateOutcomeKind.InstallerStarted:
            case SelfUpdateOutcomeKind.UpToDate:
                return;
            default:
                LauncherNotice = outcome.Message;
                CanUpdateLauncher = true;
                break;
        }
    }

    /// <summary>
    /// Explicit launcher-update button. A manual click is user-initiated (userInitiated=true).
    /// </summary>
    [RelayCommand]
    private async Task UpdateLauncherAsync()
    {
        // Ignored while another operation holds IsBusy.
        if (IsBusy)
            return;

        await RunLauncherUpdateAsync();
    }

    private async Task RunLauncherUpdateAsync()
    {
        IsBusy = true;
        IsActionEnabled = false;
        ProgressValue = 0;
        ProgressDetail = string.Empty;
        CanUpdateLauncher = false;
        LauncherNotice = "Checking for a launcher update…";
        // Cleared so a later evaluation that doesn't require an update won't blank the notice
        // written here.
        _requiredUpdateNoticeShown = false;

        var progress = new Progress<ProgressReport>(report =>
        {
            // Monotonic and kept within 0–100: a report of 40 arriving after 55 leaves the bar at
            // 55.
            ProgressValue = Math.Clamp(
                Math.Max(SelfUpdateService.OverallPercent(report), ProgressValue), 0, 100);
            ProgressDetail = FormatDetail(report);
        });

        // Set once the launcher is about to exit for the relaunch, so the idle state is not
        // restored.
        var exiting = false;

        try
        {
            // CancellationToken.None: the Cancel command can't stop a launcher update.
            var outcome = await _selfUpdate.UpdateIfAvailableAsync(
                userInitiated: true,
                progress,
                CancellationToken.None,
                // Show the specific version from the moment it's known — before the download,
                // not only once the staging outcome lands.
                onUpdateFound: release => Dispatcher.UIThread.Post(() =>
                    LauncherNotice = $"Updating launcher to {release.Version}…"));
            _logger.Info($"Launcher self-update (requested): {outcome.Kind} - {outcome.Message}");

            switch (outcome.Kind)
            {
                case SelfUpdateOutcomeKind.InstallerStarted:
                    LauncherNotice = "Installing the update. The launcher will reopen…";
                    // IsBusy is left set, so every action stays disabled until the process exits.
                    exiting = true;
                    // Gives the UI 800 ms to show the notice before AppShutdown.Request(0).
                    await Task.Delay(800);
                    AppShutdown.Request(0);
                    break;
                default:
                    LauncherNotice = outcome.Message;
                    CanUpdateLauncher = true;
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Launcher self-update failed unexpectedly", ex);
            LauncherNotice = "Couldn't update the launcher. See the log for details.";
            CanUpdateLauncher = true;
        }
        finally
        {
            if (!exiting)
            {
                IsBusy = false;
                ProgressValue = 0;
                ProgressDetail = string.Empty;
                // Same enable rule as ApplyOutcome; no refresh runs after a launcher update.
                IsActionEnabled = _action != LauncherAction.Busy &&
                                  _action != LauncherAction.Error;
            }
        }
    }

    /// <summary>
    /// Saves a tester key entered from the inline prompt, then refreshes so the gate
    /// evaluation picks it up and the action re-enables.
    /// </summary>
    public async Task SubmitTesterKeyAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusText = "Enter your tester key to continue.";
            IsStatusError = true;
            return;
        }

        try
        {
            // Whitespace-only keys were rejected above; the stored key is trimmed.
            _testerKeyStore.Save(key.Trim());
            _logger.Info("Tester key saved from the launcher's inline prompt.");
        }
        catch (Exception ex)
        {
            _logger.Error("Could not save the tester key", ex);
            StatusText = "Couldn't save your key: " + ex.Message;
            IsStatusError = true;
            return;
        }

        StatusText = "Checking your key…";
        IsStatusError = false;
        // A new key can change the player's identity, so the account reconnects.
        _ = SignInInBackgroundAsync(reconnect: true);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        IsBusy = true;
        IsActionEnabled = false;

        var progress = new Progress<ProgressReport>(OnProgress);
        var keepStatus = false;

        try
        {
            var outcome = await _orchestrator.VerifyAsync(progress, CancellationToken.None);
            StatusText = outcome.IsHealthy
                ? "All files verified."
                : $"{outcome.Missing.Count} missing, {outcome.Modified.Count} modified. Press REPAIR to fix.";
            IsStatusError = !outcome.IsHealthy;
            // An unhealthy result keeps its counts on screen through the refresh.
            keepStatus = !outcome.IsHealthy;
            _logger.Info($"Verify result: healthy={outcome.IsHealthy}, missing={outcome.Missing.Count}, modified={outcome.Modified.Count}, extra={outcome.Extra.Count}");
        }
        catch (Exception ex)
        {
            _logger.Error("Verify failed", ex);
            StatusText = "Verify failed: " + ex.Message;
            IsStatusError = true;
            keepStatus = true;
        }
        finally
        {
            IsBusy = false;
            ProgressValue = 0;
            ProgressDetail = string.Empty;
            await RefreshAsync(keepStatus);
        }
    }

    public async Task UninstallAsync(bool deleteSaves)
    {
        IsBusy = true;
        IsActionEnabled = false;
        var keepStatus = false;

        try
        {
            var outcome = await _orchestrator.UninstallAsync(deleteSaves, CancellationToken.None);
            StatusText = outcome.Message;
            IsStatusError = outcome.Kind != UninstallOutcomeKind.Completed;
            // A refusal keeps its message on screen through the refresh.
            keepStatus = IsStatusError;

            // Deleting saves also removes the stored player preferences.
            if (deleteSaves && outcome.Kind == UninstallOutcomeKind.Completed)
            {
                // Only after a successful uninstall that also deleted saves.
                _playerData.TryDeletePreferences();
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Uninstall failed", ex);
            StatusText = "Uninstall failed: " + ex.Message;
            IsStatusError = true;
            keepStatus = true;
        }
        finally
        {
            IsBusy = false;
            await RefreshAsync(preserveStatus: keepStatus);
        }
    }

    private void OnProgress(ProgressReport report)
    {
        // A zero or negative total leaves the bar untouched, which also avoids dividing by zero.
        if (report.BytesTotal > 0)
        {
            // Clamped so the bar never snaps backwards.
            var percent = report.BytesDone * 100.0 / report.BytesTotal;
            ProgressValue = Math.Clamp(Math.Max(percent, ProgressValue), 0, 100);
        }

        ProgressDetail = FormatDetail(report);
    }

    private static string FormatDetail(ProgressReport report)
    {
        var parts = new List<string>();
        if (report.BytesTotal > 0)
            parts.Add($"{FormatBytes(report.BytesDone)} / {FormatBytes(report.BytesTotal)}");
        if (report.BytesPerSecond > 0)
            parts.Add($"{FormatBytes((long)report.BytesPerSecond)}/s");
        if (report.Eta is { } eta && eta > TimeSpan.Zero)
            parts.Add($"{FormatEta(eta)} remaining");

        // With no numbers to show, only the message is returned, or an empty string when it is
        // null.
        if (parts.Count == 0)
            return report.Message ?? string.Empty;

        var detail = string.Join(" · ", parts);
        // For example, "Downloading — 1.5 MB / 3.0 MB · 512.0 KB/s · 2m 05s remaining".
        return string.IsNullOrWhiteSpace(report.Message) ? detail : $"{report.Message} — {detail}";
    }

    private static string FormatBytes(long bytes)
    {
        // Binary units.
        return bytes switch
        {
            >= 1_073_741_824L => $"{bytes / 1_073_741_824.0:0.0} GB",
            >= 1_048_576L => $"{bytes / 1_048_576.0:0.0} MB",
            >= 1_024L => $"{bytes / 1_024.0:0.0} KB",
            _ => $"{bytes} B",
        };
    }

    private static string FormatEta(TimeSpan eta)
    {
        // For example, 5,400 s gives "1h 30m" (seconds dropped), 125 s gives "2m 05s", and 45 s
        // gives "45s".
        if (eta.TotalHours >= 1)
            return $"{(int)eta.TotalHours}h {eta.Minutes}m";
        if (eta.TotalMinutes >= 1)
            return $"{eta.Minutes}m {eta.Seconds:00}s";
        return $"{eta.Seconds}s";
    }
}
