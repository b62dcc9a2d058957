/*
 * Entry point for the macOS launcher. It answers a version query, registers crash reporting, and
 * starts the Avalonia desktop app. If startup throws, it writes a crash report, then either hands
 * off to a fallback relaunch or shows an error dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Avalonia;
using Torsatra.Hopscotch.Launcher.Mac.Platform;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Startup;

namespace Torsatra.Hopscotch.Launcher.Mac;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The flag is checked before any handler or UI setup, so the version line is printed and
        // the process exits with code 0 without starting Avalonia.
        if (args.Contains("--torsatra-print-version", StringComparer.Ordinal))
        {
            Console.WriteLine($"NorreNor {MacLauncherInfo.Version} {RuntimeInformation.ProcessArchitecture} {RuntimeEnvironment.GetRuntimeDirectory()}");
            return 0;
        }

        // Registering this before startup means later failures also get a report; a thrown object
        // that is not an Exception is wrapped using its text, or "unknown" if it is null.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            StartupCrashReport.Write(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "unknown"), "AppDomain.UnhandledException", args);
        TaskScheduler.UnobservedTaskException += (_, e) =>
            StartupCrashReport.Write(e.Exception, "TaskScheduler.UnobservedTaskException", args);

        if (RosettaFallback.IsFallbackProcess(args))
        {
            StartupCrashReport.Note($"Running the x86_64 slice under Rosetta after an arm64 startup failure ({RuntimeInformation.ProcessArchitecture}).");
        }

        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception startError)
        {
            var reportPath = StartupCrashReport.Write(startError, "startup", args);
            // If the relaunch succeeds, this process exits with 0 and shows no dialog; otherwise
            // the dialog names the report path and the process returns 1.
            if (RosettaFallback.TryRelaunch(args, message => StartupCrashReport.Note(message)))
            {
                return 0;
            }
            StartupCrashReport.ShowDialog(new ProcessRunner(), StartupCrashReport.DialogMessage(startError, reportPath));
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);
}
