using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;
using Torsatra.Hopscotch.Launcher.Mac.Platform;
using Torsatra.Hopscotch.Launcher.Mac.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Torsatra.Hopscotch.Launcher.Mac.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    // Directories macOS refuses to let the launcher write to. Paths inside these need admin rights,
    // which we never ask for, so the install would silently fail - reject them up front instead.
    private static readonly string[] SystemFolders =
    [
        "/System", "/Library", "/usr", "/bin", "/sbin", "/private", "/Applications"
    ];

    private readonly LauncherConfigStore _configStore;
    private readonly TesterKeyStore _testerKeyStore;
    private readonly MissionAccountService _account;
    private readonly ISelfUpdateService _selfUpdate;
    private readonly FileLogger _logger;
    private readonly LauncherConfig _liveConfig;
    private bool _applyingDisplayName;

    // True once the player has edited the Display Name box themselves. From then on the box is
    // never overwritten by a connection refresh, so typing a new name isn't clobbered mid-edit.
    // Loading the config at startup doesn't count as an edit. Also set false when the key changes,
    // so the new account's name then loads.
    private bool _displayNameEdited;

    private LauncherConfig _config = new();

    [ObservableProperty] private string _installRoot = string.Empty;
    [ObservableProperty] private Channel _selectedChannel;
    [ObservableProperty] private string _launchArguments;
    [ObservableProperty] private string _installPathError;
    [ObservableProperty] private string _installPathWarning;

    // Tester-key row: read-only, with a "Change Key" button that reveals the edit box.
    [ObservableProperty] private string _testerKeyStatusText = "No tester key stored.";
    [ObservableProperty] private bool _isChangingTesterKey;

    // The account section. DisplayName is the editable Display Name box; it's only editable once signed in.
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private bool _canEditDisplayName;
    [ObservableProperty] private string _accountStatusText = string.Empty;
    [ObservableProperty] private string _accountNotice;
    [ObservableProperty] private string _accountError;
    [ObservableProperty] private bool _isSavingDisplayName;

    // The account service's URL. Reconnecting to it happens when the player saves these settings.
    [ObservableProperty] private string _missionUrl = string.Empty;
    [ObservableProperty] private string _missionUrlError;

    // Self-update: the launcher (not the game) checking for a new version and installing it. Opt-out checkbox.
    [ObservableProperty] private bool _launcherSelfUpdate = true;
    [ObservableProperty] private string _launcherVersionText = string.Empty;
    [ObservableProperty] private string _launcherUpdateStatus;
    [ObservableProperty] private double _launcherUpdateProgress;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckLauncherUpdateCommand))]
    private bool _isCheckingLauncherUpdate;

    public IReadOnlyList<Channel> Channels { get; } = Enum.GetValues<Channel>();

    public SettingsViewModel(
        LauncherConfigStore configStore,
        TesterKeyStore testerKeyStore,
        MissionAccountService account,
        ISelfUpdateService selfUpdate,
        FileLogger logger,
        LauncherConfig liveConfig)
    {
        _configStore = configStore;
        _testerKeyStore = testerKeyStore;
        _account = account;
        _selfUpdate = selfUpdate;
        _logger = logger;
        _liveConfig = liveConfig;
    }

    public event EventHandler<bool>? CloseRequested;

    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Kept whole so SaveAsync writes back any fields this screen doesn't edit.
        _config = await _configStore.LoadAsync(cancellationToken);
        InstallRoot = string.IsNullOrWhiteSpace(_config.InstallRoot)
            ? MacPaths.DefaultGameInstallRoot
            : _config.InstallRoot;
        SelectedChannel = _config.Channel;
        LaunchArguments = _config.LaunchArguments;
        // Shown when nothing is stored; it is saved only if the player saves.
        MissionUrl = string.IsNullOrWhiteSpace(_config.MissionUrl) ? "https://api.mission-service.example" : _config.MissionUrl;
        LauncherSelfUpdate = _config.LauncherSelfUpdate;
        LauncherVersionText = $"Launcher version {MacLauncherInfo.Version}";
        RefreshTesterKeyStatus();

        // Each LoadAsync call adds a subscription; Detach removes one.
        _account.Changed += OnAccountChanged;
        RefreshAccount();
    }

    public void Detach() => _account.Changed -= OnAccountChanged;

    /// <summary>
    /// The account's properties are bound to the UI, so refreshes are marshalled onto the UI
    /// thread.
    /// </summary>
    private void OnAccountChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(RefreshAccount);

    private void RefreshAccount()
    {
        MissionAccountSnapshot snapshot = _account.Snapshot;
        AccountStatusText = snapshot.StatusText;
        // The box stays locked while a save is in flight, even when signed in.
        CanEditDisplayName = snapshot.IsSignedIn && !IsSavingDisplayName;

        // Only fill the box if the player hasn't started editing it - a background refresh
        // landing mid-edit would otherwise overwrite what they're typing.
        if (snapshot.IsSignedIn && !_displayNameEdited)
        {
            SetDisplayNameFromCode(snapshot.DisplayName ?? string.Empty);
        }
    }

    partial void OnDisplayNameChanged(string value)
    {
        if (!_applyingDisplayName)
        {
            // Any change not made through SetDisplayNameFromCode counts as the player's edit,
            // including changes from the binding.
            _displayNameEdited = true;
        }
    }

    /// <summary>
    /// Puts text in the Display Name box without it counting as the player editing it. The
    /// OnDisplayNameChanged hook that marks the box as edited checks _applyingDisplayName, so a
    /// change made here leaves the edited flag alone.
    /// </summary>
    private void SetDisplayNameFromCode(string name)
    {
        _applyingDisplayName = true;
        try
        {
            DisplayName = name;
        }
        finally
        {
            // The finally resets the flag even if a change handler throws, so later typing still
            // counts as an edit.
            _applyingDisplayName = false;
        }
    }

    [RelayCommand]
    private async Task SaveDisplayNameAsync()
    {
        // Guards against a second save starting while one is still running.
        if (IsSavingDisplayName)
        {
            return;
        }

        AccountNotice = null;
        AccountError = null;
        IsSavingDisplayName = true;
        CanEditDisplayName = false;

        try
        {
            MissionActionResult result = await _account.ChangeDisplayNameAsync(DisplayName, CancellationToken.None);
            if (result.Succeeded)
            {
                // Saved - point the box at the saved name so a later refresh leaves it alone.
                _displayNameEdited = false;
                // Falls back to the trimmed typed text when the snapshot has no name yet.
                SetDisplayNameFromCode(_account.Snapshot.DisplayName ?? DisplayName.Trim());
                AccountNotice = result.Message;
            }
            else
            {
                AccountError = result.Message;
            }
        }
        finally
        {
            IsSavingDisplayName = false;
            // Runs after failure too, restoring editability. A failed save leaves the edited flag
            // set, so the player's text isn't replaced.
            RefreshAccount();
        }
    }

    /// <summary>
    /// Reconnects to the account service after the key or URL changes. Fire and forget; the
    /// settings window this runs from stays open for the player to keep editing. A failure here
    /// isn't worth clobbering what the player just typed - the account status line already says
    /// the service isn't reachable.
    /// </summary>
    private async Task ReconnectAccountAsync()
    {
        try
        {
            await _account.ReconnectAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            // Nothing more to do here.
        }
    }

    [RelayCommand]
    private void ChangeTesterKey() => IsChangingTesterKey = true;

    /// <summary>Called by the code-behind once a new key has been entered.</summary>
    public void CommitNewTesterKey(string newKey)
    {
        if (string.IsNullOrWhiteSpace(newKey))
        {
            return;
        }

        _testerKeyStore.Save(newKey);
        IsChangingTesterKey = false;
        RefreshTesterKeyStatus();
        // Cleared before reconnecting so the refresh after it fills in the new account's name.
        _displayNameEdited = false;
        // Not awaited; ReconnectAccountAsync swallows its own exceptions.
        ReconnectAccountAsync();
    }

    [RelayCommand]
    private void CancelChangeTesterKey() => IsChangingTesterKey = false;

    [RelayCommand]
    private void ClearTesterKey()
    {
        _testerKeyStore.Clear();
        IsChangingTesterKey = false;
        RefreshTesterKeyStatus();
        _displayNameEdited = false;
        // With no key there's no account, so the old name is blanked.
        SetDisplayNameFromCode(string.Empty);
        ReconnectAccountAsync();
    }

    /// <summary>
    /// CanExecute keeps someone from kicking off an overlapping launcher-update check.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckLauncherUpdate))]
    private async Task CheckLauncherUpdateAsync()
    {
        // Explicit from this manual button, so the check is user-initiated.
        IsCheckingLauncherUpdate = true;
        LauncherUpdateProgress = 0;
        LauncherUpdateStatus = "Checking for a launcher update…";

        IProgress<ProgressReport> overallProgress = new Progress<ProgressReport>(report =>
        {
            // Math.Max keeps the bar from sliding backwards when a later report computes a lower
            // overall percent, and the clamp pins it to 0–100. For example, a report worth 40
            // arriving after 55 leaves the bar at 55.
            LauncherUpdateProgress = Math.Clamp(Math.Max(SelfUpdateService.OverallPercent(report), LauncherUpdateProgress), 0, 100);
        });

        try
        {
            SelfUpdateOutcome outcome = await _selfUpdate.UpdateIfAvailableAsync(
                userInitiated: true,
                progress: overallProgress,
                cancellationToken: CancellationToken.None,
                onUpdateFound: release => Dispatcher.UIThread.Post(() =>
                {
                    // This callback may arrive off the UI thread, hence the Post.
                    LauncherUpdateStatus = $"Updating launcher to {release.Version}…";
                }));

            _logger.Info($"Launcher self-update (from Settings): {outcome.Kind} - {outcome.Message}");

            if (outcome.InstallerStarted)
            {
                // Show "installing" for a moment before closing - otherwise the window just
                // vanishes with no sense that anything happened.
                LauncherUpdateStatus = "Installing the update. The launcher will reopen…";
                // A short pause lets the "installing" message render before shutdown.
                await Task.Delay(800);

                AppShutdown.Request();
            }
            else
            {
                LauncherUpdateStatus = outcome.Message;
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Launcher self-update from Settings failed unexpectedly", ex);
            LauncherUpdateStatus = "Couldn't update the launcher. See the log for details.";
        }

        // Reached after both outcomes because every exception above is caught. This re-enables the
        // check button.
        LauncherUpdateProgress = 0;
        IsCheckingLauncherUpdate = false;
    }

    private bool CanCheckLauncherUpdate() => !IsCheckingLauncherUpdate;

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            // Creates the folder if it's missing, so open always has one to show; it's a no-op
            // when the folder exists.
            Directory.CreateDirectory(MacPaths.LogsDirectory);
            // ArgumentList passes the path as one argument, so spaces in it aren't split.
            var psi = new ProcessStartInfo("/usr/bin/open");
            psi.ArgumentList.Add(MacPaths.LogsDirectory);
            psi.UseShellExecute = false;
            // Only the process handle is released; the launcher doesn't wait for open.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Error("Couldn't open the log folder", ex);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Canonicalizing before validating means the containment checks see where a symlinked path
        // really lands. The canonical form is also written back to the box, so the player sees the
        // path that will be saved.
        InstallRoot = CanonicalizeInstallRoot(InstallRoot);

        string? error = ValidateInstallRoot(InstallRoot);
        if (error != null)
        {
            InstallPathError = error;
            return;
        }

        InstallPathError = null;

        if (!MissionEndpoint.TryNormalize(MissionUrl, out string? missionUrl))
        {
            // Normalizing the saved settings to a default without saying so would be the launcher
            // silently changing what the player typed; refuse instead, like a bad install path.
            MissionUrlError = "Enter a web address starting with http:// or https://.";
            return;
        }

        MissionUrlError = null;

        // Reached only when both the path and the URL are valid, so an invalid form writes
        // nothing.
        _config.InstallRoot = InstallRoot;
        _config.Channel = SelectedChannel;
        _config.LaunchArguments = LaunchArguments;
        _config.MissionUrl = missionUrl;
        _config.LauncherSelfUpdate = LauncherSelfUpdate;
        await _configStore.SaveAsync(_config, CancellationToken.None);

        // Feed the running config the same settings the player just saved so they take effect
        // without a restart.
        _liveConfig.LauncherSelfUpdate = LauncherSelfUpdate;

        // A changed URL points at a different account service, so reconnect to it.
        bool missionUrlChanged =
            !string.Equals(MissionEndpoint.Resolve(_liveConfig), missionUrl, StringComparison.OrdinalIgnoreCase);
        _liveConfig.MissionUrl = missionUrl;

        if (missionUrlChanged)
        {
            _displayNameEdited = false;
            ReconnectAccountAsync();
        }

        // true tells the listener the settings were saved; Cancel passes false.
        CloseRequested?.Invoke(this, true);
    }

    /// <summary>
    /// What a typed or picked install path is worth: null when it's usable, otherwise a sentence
    /// for the player. A wrong one (a root filesystem, a .app bundle, a system folder) would make
    /// the install fail quietly later instead of telling them why where they're looking.
    /// </summary>
    internal static string? ValidateInstallRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Install location can't be empty.";
        }

        if (!Path.IsPathRooted(path))
        {
            return "Install location must be an absolute path.";
        }

        // "/" and "///" both trim to empty here, which is how the disk root gets caught.
        string trimmed = path.TrimEnd('/');
        if (trimmed.Length == 0)
        {
            return "Install location can't be the root of the disk.";
        }

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/');
        // Only the home folder itself is refused; folders under it pass. An empty profile path
        // skips this check.
        if (home.Length > 0 && string.Equals(trimmed, home, StringComparison.Ordinal))
        {
            return "Install location can't be your home folder.";
        }

        // Any segment counts, case-insensitively. For example, "/Users/x/Foo.APP/data" is
        // rejected.
        if (trimmed.Split('/').Any(segment => segment.EndsWith(".app", StringComparison.OrdinalIgnoreCase)))
        {
            return "Install location can't be inside an app bundle.";
        }

        foreach (string system in SystemFolders)
        {
            // Appending "/" makes this match whole segments, so "/usrdata" isn't caught by "/usr".
            // The comparison ignores case, as macOS's default disk does.
            if (string.Equals(trimmed, system, StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith(system + "/", StringComparison.OrdinalIgnoreCase))
            {
                return "Install location can't be inside a system folder — the launcher can't write there without an administrator password.";
            }
        }

        // A network share is a "rooted" path too, so the containment checks above can't see it.
        try
        {
            if (new DriveInfo(trimmed).DriveType == DriveType.Network)
            {
                return "Install location must be on a local disk, not a network share.";
            }
        }
        catch (Exception)
        {
            // Best-effort: paths DriveInfo chokes on skip the check rather than blocking.
        }

        return null;
    }

    /// <summary>
    /// Normalizes how the path was written into how macOS names it: resolves "." and ".." segments
    /// and expands symlink components (/tmp/hopscotch -> /private/tmp/hopscotch). Containment
    /// checks read the raw string, which would let a symlink aim the install inside a system
    /// folder. A path that doesn't exist yet just keeps its lexically-normalized form.
    /// </summary>
    internal static string CanonicalizeInstallRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
        {
            // Empty or relative input goes back untouched so ValidateInstallRoot reports the
            // specific problem.
            return path;
        }

        // ResolveLinkTarget with returnFinalTarget follows a chain of links to the real location.
        try
        {
            string absolute = "/";
            foreach (string segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == ".")
                {
                    continue;
                }

                if (segment == "..")
                {
                    // At the root, GetDirectoryName gives null, so extra ".." segments stay at
                    // "/". For example, "/a/../.." becomes "/".
                    absolute = Path.GetDirectoryName(absolute) ?? "/";
                    continue;
                }

                string candidate = Path.Combine(absolute, segment);
                var info = new DirectoryInfo(candidate);
                FileSystemInfo? target = info.Exists ? info.ResolveLinkTarget(returnFinalTarget: true) : null;
                // A resolved link replaces the prefix, so later segments are appended to the real
                // location rather than the link.
                absolute = target?.FullName ?? candidate;
            }

            // Drops a trailing slash except on "/" itself, which would otherwise become empty.
            return absolute.Length > 1 ? absolute.TrimEnd('/') : absolute;
        }
        catch (Exception)
        {
            // Any failure while walking the path returns the input exactly as typed.
            return path;
        }
    }

    /// <summary>
    /// Whether the folder the player picked or typed already has contents; surfaced below the
    /// path box.
    /// </summary>
    public void RefreshInstallPathWarning()
    {
        try
        {
            // Any stops at the first entry. A missing folder gives no warning.
            InstallPathWarning = Directory.Exists(InstallRoot)
                && Directory.EnumerateFileSystemEntries(InstallRoot).Any()
                ? "This folder already has files in it — they'll be used for the game install."
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder shows no warning rather than an error.
            InstallPathWarning = null;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    private void RefreshTesterKeyStatus()
    {
        // An empty stored key reads as no key.
        if (_testerKeyStore.TryLoad(out string? key) && !string.IsNullOrEmpty(key))
        {
            TesterKeyStatusText = "Key stored: " + MaskKey(key);
        }
        else
        {
            TesterKeyStatusText = "No tester key stored.";
        }
    }

    /// <summary>Shows only the first and last 4 characters of the key, never the whole string; short keys are fully hidden.</summary>
    private static string MaskKey(string key)
    {
        // Keys of 8 or fewer characters show no real characters. A 3-character key still shows 4
        // dots, and a 6-character key shows 6.
        if (key.Length <= 8)
        {
            return new string('•', Math.Max(key.Length, 4));
        }

        // Hides at least 4 characters. A 9-character key shows 4 + 4 dots + 4, and a 20-character
        // key shows 4 + 12 dots + 4.
        int hidden = Math.Max(key.Length - 8, 4);
        return key[..4] + new string('•', hidden) + key[^4..];
    }
}
