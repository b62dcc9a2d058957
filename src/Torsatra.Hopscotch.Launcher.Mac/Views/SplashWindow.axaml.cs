using System;
using Avalonia.Controls;

namespace Torsatra.Hopscotch.Launcher.Mac.Views;

/// <summary>Borderless, non-resizable splash window with a progress bar and status line.</summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>Replace the status line under the progress bar.</summary>
    public void SetStatus(string text)
    {
        StatusTextBlock.Text = text;
    }

    /// <summary>Show a determinate percentage (clamped 0–100, never moves backward).</summary>
    public void SetProgress(double percent)
    {
        SplashProgressBar.IsIndeterminate = false;
        // Max against the current value stops backward moves: at 40, a call with 30 stays 40 and
        // 150 gives 100. The value survives SetIndeterminate, so later calls still never drop
        // below it.
        SplashProgressBar.Value = Math.Clamp(Math.Max(percent, SplashProgressBar.Value), 0, 100);
    }

    /// <summary>Switch back to the indeterminate animation.</summary>
    public void SetIndeterminate() => SplashProgressBar.IsIndeterminate = true;
}
