/*
 * Boots the macOS launcher's Avalonia desktop app: it shows a splash window, builds the
 * dependency-injection container, optionally runs a launcher self-update, then hands off to the
 * main window. OnFrameworkInitializationCompleted starts StartupAsync without awaiting it, so
 * startup runs on while the splash is visible. The service provider field is shared state that is
 * null until StartupAsync builds it, so the logging helpers reach it through null-conditional
 * access. Shutdown mode moves from explicit to main-window-close only once the main window is
 * installed, and a startup failure shows a fatal-error window and exits with code 1.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;
using Torsatra.Hopscotch.Launcher.Mac.Composition;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Bundles;
using Torsatra.Hopscotch.Launcher.Mac.Views;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Torsatra.Hopscotch.Launcher.Mac;

public class App : Application
{
    /// <summary>
    /// Built in StartupAsync and disposed when the desktop lifetime exits.
    /// </summary>
    private ServiceProvider? _serviceProvider;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Remain open across window switches so closing the splash cannot
            // shut the app down. Closing the main window quits explicitly.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var splash = new SplashWindow();
            splash.Show();

            // Subscribed before startup runs, so the container is disposed on every shutdown path;
            // the null check covers an exit before it is built.
            desktop.Exit += (_, _) => _serviceProvider?.Dispose();

            // Not awaited: StartupAsync catches its own exceptions and shuts down on failure, so
            // this method returns at once.
            StartupAsync(desktop, splash);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async Task StartupAsync(IClassicDesktopStyleApplicationLifetime desktop, SplashWindow splash)
    {
        try
        {
            // Let the splash paint before the (potentially slow) service
            // resolution below runs.
            await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);

            var services = new ServiceCollection();
            ServiceRegistration.ConfigureServices(services);
            _serviceProvider = services.BuildServiceProvider();

            // Attached only after the provider exists, so their logging can resolve FileLogger.
            Dispatcher.UIThread.UnhandledException += OnUiUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // Null means the check was skipped or failed, and the main window still receives that
            // null.
            var selfUpdateOutcome = await RunStartupSelfUpdateAsync(splash);
            if (selfUpdateOutcome?.InstallerStarted == true)
            {
                // The updater now takes over and reopens the app.
                splash.SetIndeterminate();
                splash.SetStatus("Installing the update. The launcher will reopen…");
                // Short pause so the status message can be read before the splash closes.
                await Task.Delay(800);
                splash.Close();
                desktop.Shutdown();
                return;
            }
            splash.SetIndeterminate();

            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            mainWindow.ShowLauncherUpdateOutcome(selfUpdateOutcome);
            splash.SetStatus("Checking for updates…");
            try
            {
                // An exception here is only logged, and the finally block still shows the main
                // window.
                await mainWindow.InitializeAsync();
            }
            catch (Exception ex)
            {
                _serviceProvider.GetService<FileLogger>()?.Error("Initial update check failed", ex);
            }
            finally
            {
                // Exactly one primary window. Failure to produce usable install
                // state must not leave the splash as the only remaining UI.
                desktop.MainWindow = mainWindow;
                // Switched only after MainWindow is set, so closing the splash below cannot end
                // the app, while closing the main window later does.
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                mainWindow.Show();
                mainWindow.Activate();
                splash.Close();
            }
        }
        catch (Exception ex)
        {
            // Reached on failures before the main window exists, such as a container build error,
            // when LogFatal may find no provider. The fatal window is awaited until the user
            // closes it.
            LogFatal(ex);
            await ShowFatalAsync(ex);
            splash.Close();
            desktop.Shutdown(1);
        }

    }

    /// <summary>
    /// Returns null when self-update is off in LauncherConfig, a debugger is attached,
    /// HOPSCOTCH_NO_SELF_UPDATE is non-empty, the app is not in a bundle, or the attempt throws;
    /// otherwise it returns the service's outcome.
    /// </summary>
    private async Task<SelfUpdateOutcome?> RunStartupSelfUpdateAsync(SplashWindow splash)
    {
        var provider = _serviceProvider!;
        var logger = provider.GetRequiredService<FileLogger>();
        try
        {
            if (!provider.GetRequiredService<LauncherConfig>().LauncherSelfUpdate)
            {
                logger.Info("Launcher self-update is switched off in settings; not checking.");
                return null;
            }
            if (System.Diagnostics.Debugger.IsAttached ||
                !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HOPSCOTCH_NO_SELF_UPDATE")))
            {
                logger.Info("Launcher self-update skipped (debugger attached or HOPSCOTCH_NO_SELF_UPDATE set).");
                return null;
            }
            if (MacBundle.TryGetRunningBundlePath() is null)
            {
                logger.Info("Launcher self-update skipped (not running from an .app bundle, e.g. dotnet run).");
                return null;
            }

            splash.SetStatus("Checking for launcher updates…");
            var downloadProgress = new Progress<ProgressReport>(report =>
                splash.SetProgress(SelfUpdateService.OverallPercent(report)));
            var outcome = await provider.GetRequiredService<ISelfUpdateService>().UpdateIfAvailableAsync(
                false,
                downloadProgress,
                // Startup never holds a cancellation token.
                CancellationToken.None,
                release => Dispatcher.UIThread.Post(() =>
                    splash.SetStatus($"Updating launcher to {release.Version}…")));
            logger.Info($"Launcher self-update at startup: {outcome.Kind} - {outcome.Message}");
            return outcome;
        }
        catch (Exception ex)
        {
            // A failed self-update must never block the launcher itself.
            logger.Error("Launcher self-update failed unexpectedly; continuing to the launcher", ex);
            return null;
        }
    }

    private void OnAboutClick(object? sender, EventArgs e)
    {
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Activate();
    }

    private void OnUiUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marked handled so the dispatcher does not rethrow; the fatal window is shown
        // fire-and-forget and the app shuts down with code 1 once it closes.
        e.Handled = true;
        LogFatal(e.Exception);
        _ = ShowFatalAndExitAsync(e.Exception);
    }

    private void OnAppDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // Only logged; this handler shows no window.
        if (e.ExceptionObject is Exception ex)
        {
            LogFatal(ex);
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            _serviceProvider?.GetService<FileLogger>()?.Error("Unobserved task exception", e.Exception);
        }
        catch
        {
        }

        // Marking the exception observed stops it from escalating under runtime settings that
        // treat unobserved task exceptions as fatal.
        e.SetObserved();
    }

    private void LogFatal(Exception exception)
    {
        // Logging failures are swallowed so an error path cannot raise a second exception.
        try
        {
            _serviceProvider?.GetService<FileLogger>()?.Error("Unhandled exception", exception);
        }
        catch
        {
        }
    }

    private static async Task ShowFatalAsync(Exception exception)
    {
        try
        {
            var window = new FatalErrorWindow(exception.Message);
            // Turns the window's Closed event into an awaitable task; TrySetResult tolerates the
            // event firing more than once.
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }
        catch
        {
        }
    }

    private async Task ShowFatalAndExitAsync(Exception exception)
    {
        await ShowFatalAsync(exception);
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(1);
    }
}
