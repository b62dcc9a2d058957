/*
 * Runs the launcher's main window: it binds to a MainViewModel and sends button clicks, Cmd+Comma
 * and Enter in the tester key box either to view-model commands or to a Settings dialog resolved
 * from the service provider. View-model events drive the window: GameStarted minimizes it,
 * GameExited restores and activates it, and TesterKeyRequested opens Settings. Each event handler
 * posts its work to the UI thread, so window changes happen there whichever thread raises the
 * event. Errors from the async handlers are caught and logged rather than allowed to escape, and
 * closing the window calls Shutdown on the view model.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Mac.ViewModels;
using Torsatra.Hopscotch.Launcher.Mac.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Torsatra.Hopscotch.Launcher.Mac;

public partial class MainWindow : Window
{
    private readonly IServiceProvider? _serviceProvider;
    private readonly MainViewModel? _viewModel;

    /// <summary>
    /// With this constructor both fields stay null, so every handler that needs them returns early
    /// and InitializeAsync completes at once.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }

    public MainWindow(MainViewModel viewModel, IServiceProvider serviceProvider)
    {
        InitializeComponent();
        DataContext = viewModel;
        _viewModel = viewModel;
        _serviceProvider = serviceProvider;
        _viewModel.GameStarted += OnGameStarted;
        _viewModel.GameExited += OnGameExited;
        _viewModel.TesterKeyRequested += OnTesterKeyRequested;
        Closed += (_, _) => _viewModel.Shutdown();
        CaptionStrip.PointerPressed += CaptionStrip_PointerPressed;
    }

    public Task InitializeAsync()
    {
        // When there is no view model this returns an already completed task, so callers can
        // always await it.
        return _viewModel?.InitializeAsync() ?? Task.CompletedTask;
    }

    public void ShowLauncherUpdateOutcome(SelfUpdateOutcome outcome)
    {
        _viewModel?.ApplyLauncherUpdateOutcome(outcome);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled)
        {
            return;
        }

        // The modifiers must equal Meta (the Command key on macOS) exactly, so holding Shift or
        // another key as well does not open Settings.
        if (e.Key == Key.OemComma && e.KeyModifiers == KeyModifiers.Meta)
        {
            e.Handled = true;
            // The task is discarded because OpenSettingsAsync catches and logs its own errors.
            _ = OpenSettingsAsync();
        }
    }

    // The client area extends into the title bar, so the window is dragged
    // from any empty part of the caption strip.
    private void CaptionStrip_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Searching upward and including the source itself catches presses on a button and on any
        // content nested inside one.
        if (e.Source is Visual source &&
            source.FindAncestorOfType<Button>(includeSelf: true) != null)
        {
            return;   // the settings button handles its own press
        }

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private async void SettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        await OpenSettingsAsync();
    }

    private async Task OpenSettingsAsync()
    {
        if (_serviceProvider == null)
        {
            return;
        }

        try
        {
            var settingsWindow = _serviceProvider.GetRequiredService<SettingsWindow>();
            // Passing this window as owner makes the dialog modal, and the await holds until the
            // dialog closes.
            await settingsWindow.ShowDialog(this);
        }
        catch (Exception ex)
        {
            Log("Opening Settings failed", ex);
        }
    }

    private async void SaveTesterKey_Click(object? sender, RoutedEventArgs e)
    {
        await SubmitTesterKeyAsync();
    }

    private async void TesterKeyBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await SubmitTesterKeyAsync();
        }
    }

    private async Task SubmitTesterKeyAsync()
    {
        if (_viewModel == null)
        {
            return;
        }

        try
        {
            // The text is read and the box is cleared before submission is awaited, so the box is
            // empty even if submission throws; null text becomes an empty string.
            var key = TesterKeyBox.Text ?? string.Empty;
            TesterKeyBox.Clear();
            await _viewModel.SubmitTesterKeyAsync(key);
        }
        catch (Exception ex)
        {
            Log("Submitting the tester key failed", ex);
        }
    }

    private async void CheckForUpdates_Click(object? sender, RoutedEventArgs e)
    {
        // While the view model reports IsBusy, the click is ignored so operations do not overlap;
        // the same guard protects the update, verify and uninstall handlers.
        if (_viewModel == null || _viewModel.IsBusy)
        {
            return;
        }

        try
        {
            await _viewModel.CheckForUpdatesCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            Log("Check for updates failed", ex);
        }
    }

    private async void UpdateLauncher_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null || _viewModel.IsBusy)
        {
            return;
        }

        try
        {
            await _viewModel.UpdateLauncherCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            Log("Launcher update failed", ex);
        }
    }

    private async void VerifyFiles_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null || _viewModel.IsBusy)
        {
            return;
        }

        try
        {
            await _viewModel.VerifyCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            Log("Verify failed", ex);
        }
    }

    private async void Uninstall_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null || _viewModel.IsBusy)
        {
            return;
        }

        try
        {
            var dialog = new UninstallDialog();
            var confirmed = await dialog.ShowDialog<bool>(this);
            // Any result other than true, including a declined dialog, ends the uninstall here.
            if (!confirmed)
            {
                return;
            }

            // DeleteSaves is read only after the dialog has closed, so it reflects the user's
            // final choice.
            await _viewModel.UninstallAsync(dialog.DeleteSaves);
        }
        catch (Exception ex)
        {
            Log("Uninstall failed", ex);
        }
    }

    private void OnGameStarted(object? sender, EventArgs e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            WindowState = WindowState.Minimized;
        });
    }

    private void OnGameExited(object? sender, EventArgs e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            WindowState = WindowState.Normal;
            Activate();
        });
    }

    private void OnTesterKeyRequested(object? sender, EventArgs e)
    {
        // The async lambda is safe to post because OpenSettingsAsync handles its own exceptions.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            await OpenSettingsAsync();
        });
    }

    private void Log(string message, Exception ex)
    {
        // The service provider and the logger are both optional; if either one is missing, the
        // error is silently dropped.
        _serviceProvider?.GetService<FileLogger>()?.Error(message, ex);
    }
}
