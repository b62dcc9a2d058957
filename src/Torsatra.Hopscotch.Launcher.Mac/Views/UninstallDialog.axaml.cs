using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Torsatra.Hopscotch.Launcher.Mac.Views;

/// <summary>Modal confirm for the uninstall action, with an optional save wipe.</summary>
public partial class UninstallDialog : Window
{
    public UninstallDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A null IsChecked counts as unchecked, so saves are kept.
    /// </summary>
    public bool DeleteSaves => DeleteSavesCheckBox.IsChecked == true;

    private void Confirm_Click(object? sender, RoutedEventArgs e) => Close(true);

    /// <summary>
    /// Escape and Enter both land here, because Cancel is also the default button.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}
