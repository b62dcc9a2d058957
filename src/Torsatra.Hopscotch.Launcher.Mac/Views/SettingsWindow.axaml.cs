using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Torsatra.Hopscotch.Launcher.Mac.ViewModels;

namespace Torsatra.Hopscotch.Launcher.Mac.Views;

/// <summary>The launcher's settings, shown as a dialog over the main window.</summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel? _viewModel;

    public SettingsWindow()
    {
        InitializeComponent();
    }

    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        _viewModel = viewModel;
        viewModel.CloseRequested += (_, saved) => Close(saved);
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Opened += async (_, _) => await viewModel.LoadAsync(CancellationToken.None);
        Closed += (_, _) => viewModel.Detach();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.InstallRoot))
        {
            _viewModel?.RefreshInstallPathWarning();
        }
    }

    private void SaveTesterKey_Click(object? sender, RoutedEventArgs e)
    {
        // The box is cleared right away, so the key doesn't stay on screen.
        var key = NewTesterKeyBox.Text ?? string.Empty;
        NewTesterKeyBox.Clear();
        if (_viewModel is null)
        {
            return;
        }

        try
        {
            _viewModel.CommitNewTesterKey(key.Trim());
        }
        catch (Exception ex)
        {
            // E.g. the Keychain refused the launcher's key; the window stays usable.
            _viewModel.TesterKeyStatusText = "Couldn't save the key: " + ex.Message;
        }
    }
}
