/*
 * Modal-style error window that shows a fixed headline, optionally followed by a detail message,
 * and closes when its OK button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Torsatra.Hopscotch.Launcher.Mac.Views;

public partial class FatalErrorWindow : Window
{
    private const string Headline = "Project Hopscotch encountered an unexpected error and needs to close.";

    public FatalErrorWindow()
        : this(string.Empty)
    {
    }

    public FatalErrorWindow(string message)
    {
        // InitializeComponent must run first so that MessageTextBlock exists; a whitespace-only
        // message counts as empty.
        InitializeComponent();
        // Default to the generic headline.
        MessageTextBlock.Text = string.IsNullOrWhiteSpace(message)
            ? Headline
            : Headline + "\n\n" + message;
    }

    private void Ok_Click(object? sender, RoutedEventArgs e) => Close();
}
