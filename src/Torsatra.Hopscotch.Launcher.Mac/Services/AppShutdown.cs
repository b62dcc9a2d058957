using System;

using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Torsatra.Hopscotch.Launcher.Mac.Services
{
    /// <summary>
    /// Single way to close Hopscotch: post <c>Shutdown</c> to the UI
    /// dispatcher and let the classic-desktop lifetime drive it.
    ///
    /// Post to the dispatcher (rather than calling Shutdown re-entrantly): the
    /// caller usually runs on the UI thread, and posting lets the caller's frame
    /// unwind before the lifetime shuts down.
    /// </summary>
    public static class AppShutdown
    {
        /// <summary>
        /// Safe to call from any thread, because the work is posted to the UI dispatcher. The exit
        /// code goes to the lifetime unchanged.
        /// </summary>
        public static void Request(int exitCode = 0)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // If there is no current application, or its lifetime is not the classic desktop
                // one, the posted action does nothing and the app keeps running.
                if (Avalonia.Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown(exitCode);
                }
            });
        }
    }
}
