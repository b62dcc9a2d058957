/*
 * Builds the macOS launcher's dependency-injection graph by registering the shared core services
 * alongside the Mac platform implementations. Almost everything is a singleton made by a factory
 * lambda, and that lambda runs on first resolve, not when it is registered. The launcher config is
 * loaded on first resolve. Through ResolveInstallRoot, it also fixes the install root that the
 * game launcher, the self-update service and the install orchestrator each capture when they are
 * built. Windows and view models are transient, so each resolve gives a fresh instance.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Mac.Platform;
using Torsatra.Hopscotch.Launcher.Core.Services;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Game;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;
using Torsatra.Hopscotch.Launcher.Mac.Platform.SelfUpdate;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Security;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Shortcuts;
using Torsatra.Hopscotch.Launcher.Mac.ViewModels;
using Torsatra.Hopscotch.Launcher.Mac.Views;

namespace Torsatra.Hopscotch.Launcher.Mac.Composition
{
    /// <summary>
    /// Wires shared <c>Torsatra.Hopscotch.Launcher.Core</c> services together with the macOS
    /// platform implementations.
    ///
    /// The shared core never references concrete per-platform types; the launcher
    /// shell is the only place that knows both.
    /// </summary>
    public static class ServiceRegistration
    {
        /// <summary>
        /// Only records registrations and resolves nothing itself; each factory below runs later,
        /// when its service is first requested from the built provider.
        /// </summary>
        public static void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<FileLogger>();
            services.AddSingleton<InstallStateStore>();
            services.AddSingleton<SystemClock>();
            // Forwards to the SystemClock singleton so that asking for IClock or for SystemClock
            // returns the same instance rather than a second clock.
            services.AddSingleton<IClock>(sp => sp.GetRequiredService<SystemClock>());
            services.AddSingleton<LauncherConfigStore>();

            services.AddSingleton<IProcessRunner, ProcessRunner>();

            // Secrets: tester key and mission session, Keychain-backed.
            services.AddSingleton<ISecretProtector>(sp => new KeychainSecretProtector(
                sp.GetRequiredService<IProcessRunner>(),
                sp.GetRequiredService<FileLogger>()));
            // Shares the one ISecretProtector with MissionSessionStore, so tester key and mission
            // session go through the same Keychain-backed protector.
            services.AddSingleton<TesterKeyStore>(sp => new TesterKeyStore(
                sp.GetRequiredService<FileLogger>(), sp.GetRequiredService<ISecretProtector>()));

            // The launcher config is loaded once, synchronously, on a worker thread.
            services.AddSingleton<LauncherConfig>(sp =>
            {
                var store = sp.GetRequiredService<LauncherConfigStore>();
                // Task.Run starts LoadAsync on the thread pool, so its continuations do not need
                // the caller's synchronization context while that thread blocks in GetResult.
                // GetAwaiter().GetResult rethrows a load failure as its original exception, not
                // wrapped in an AggregateException, to whichever resolve first asked for
                // LauncherConfig.
                return Task.Run(() => store.LoadAsync(CancellationToken.None)).GetAwaiter().GetResult();
            });
            // The single HttpClient built here is handed to both the release source and the
            // self-update service.
            services.AddSingleton<HttpClient>(_ => BuildApiHttpFactory.Create());
            services.AddSingleton<IReleaseSource>(sp => new BuildApiReleaseSource(
                sp.GetRequiredService<HttpClient>(),
                sp.GetRequiredService<TesterKeyStore>(),
                sp.GetRequiredService<FileLogger>(),
                platform: LauncherPlatforms.MacOS));
            services.AddSingleton<IDownloadService, BuildDownloadService>();
            services.AddSingleton<ManifestService>();
            // Same forwarding pattern as IClock: IManifestService and ManifestService resolve to
            // one instance, and the orchestrator below asks for the concrete type.
            services.AddSingleton<IManifestService>(sp => sp.GetRequiredService<ManifestService>());
            services.AddSingleton<IArchiveExtractor, SafeZipExtractor>();
            services.AddSingleton<IFileSystem, PhysicalFileSystem>();
            services.AddSingleton<IProcessProbe, ProcessProbe>();
            services.AddSingleton<IInstallSwapper, InstallSwapper>();

            services.AddSingleton<IShortcutService, MacShortcutService>();

            services.AddSingleton<PlaytestApiClient>();
            services.AddSingleton<AccessCache>();
            services.AddSingleton<PlaytestGate>();

            // Mission session store (Keychain-backed), API client, and the account
            // service; the install orchestrator takes the account service.
            services.AddSingleton(sp => new MissionSessionStore(
                sp.GetRequiredService<FileLogger>(),
                sp.GetRequiredService<ISecretProtector>()));
            services.AddSingleton<MissionApiClient>();
            services.AddSingleton<MissionAccountService>();

            // The state path is fixed when this singleton is built; for an install root R it is R
            // combined with the metadata directory name and then the state file name. A later
            // change to the configured root does not reach this instance.
            services.AddSingleton(sp => new MacGameLauncher(
                logger: sp.GetRequiredService<FileLogger>(),
                processRunner: sp.GetRequiredService<IProcessRunner>(),
                stateStore: sp.GetRequiredService<InstallStateStore>(),
                statePath: Path.Combine(ResolveInstallRoot(sp), InstallSwapper.MetadataDirectoryName, InstallSwapper.StateFileName)));
            // IGameLauncher forwards to the MacGameLauncher singleton, so both names share one
            // launcher.
            services.AddSingleton<IGameLauncher>(sp => sp.GetRequiredService<MacGameLauncher>());
            services.AddSingleton<MacPlayerData>();

            services.AddSingleton<IInstallerLauncher>(sp => new MacSelfUpdateInstaller(
                logger: sp.GetRequiredService<FileLogger>(),
                processRunner: sp.GetRequiredService<IProcessRunner>(),
                updateDirectory: MacPaths.UpdateDirectory,
                helperLogPath: MacPaths.SelfUpdateHelperLogPath));

            // The self-update service is told the game is running when the process probe finds
            // anything running under the game's current directory; no primary executable path is
            // given.
            services.AddSingleton<ISelfUpdateService>(sp =>
            {
                var probe = sp.GetRequiredService<IProcessProbe>();
                // Computed once when the factory runs, and captured by the isGameRunning closure,
                // so every later check probes this same directory.
                string gameDirectory = Path.Combine(ResolveInstallRoot(sp), InstallSwapper.CurrentDirectoryName);
                return new SelfUpdateService(
                    sp.GetRequiredService<HttpClient>(),
                    sp.GetRequiredService<TesterKeyStore>(),
                    sp.GetRequiredService<IDownloadService>(),
                    sp.GetRequiredService<IInstallerLauncher>(),
                    sp.GetRequiredService<IClock>(),
                    sp.GetRequiredService<FileLogger>(),
                    sp.GetRequiredService<InstallStateStore>(),
                    currentVersion: MacLauncherInfo.Version,
                    updateDirectory: MacPaths.UpdateDirectory,
                    markerPath: MacPaths.SelfUpdateMarkerPath,
                    isGameRunning: () => probe.IsAnythingRunningUnder(gameDirectory, primaryExePath: null),
                    profile: SelfUpdateProfile.MacOS);
            });

            // The orchestrator (and the rest of the install machinery) live in the
            // shared core; the launcher's only real decision is which root the game is
            // installed into.
            services.AddSingleton<IInstallOrchestrator>(sp => new InstallOrchestrator(
                sp.GetRequiredService<IReleaseSource>(),
                sp.GetRequiredService<IDownloadService>(),
                sp.GetRequiredService<IArchiveExtractor>(),
                sp.GetRequiredService<ManifestService>(),
                sp.GetRequiredService<IInstallSwapper>(),
                sp.GetRequiredService<IGameLauncher>(),
                sp.GetRequiredService<IProcessProbe>(),
                sp.GetRequiredService<IShortcutService>(),
                sp.GetRequiredService<PlaytestGate>(),
                sp.GetRequiredService<InstallStateStore>(),
                sp.GetRequiredService<LauncherConfig>(),
                sp.GetRequiredService<FileLogger>(),
                sp.GetRequiredService<IClock>(),
                MacLauncherInfo.Version,
                installRoot: ResolveInstallRoot(sp),
                playerDataRoot: MacPaths.GamePlayerDataDirectory,
                mapStagingDirectory: null,
                missionAccount: sp.GetRequiredService<MissionAccountService>()));

            // Transient registrations: each resolve of a window or view model builds a new object,
            // while the services they depend on stay shared singletons.
            services.AddTransient<MainViewModel>();
            services.AddTransient<MainWindow>();
            services.AddTransient<SettingsViewModel>();
            services.AddTransient<SettingsWindow>();
        }

        /// <summary>
        /// Where the game is (or will be) installed. An explicitly chosen root wins;
        /// otherwise the conventional per-user location.
        /// </summary>
        internal static string ResolveInstallRoot(IServiceProvider sp)
        {
            // Resolving LauncherConfig here triggers the blocking load above if nothing has
            // resolved it yet.
            var config = sp.GetRequiredService<LauncherConfig>();
            // A null, empty or whitespace-only configured root counts as unset and falls through
            // to the default.
            if (!string.IsNullOrWhiteSpace(config.InstallRoot))
            {
                // Every caller receives the canonical form of the configured root, so the derived
                // game, state and orchestrator paths all agree with the form produced by
                // SettingsViewModel.CanonicalizeInstallRoot.
                return SettingsViewModel.CanonicalizeInstallRoot(config.InstallRoot);
            }
            // Used when no root has been chosen; the default comes from MacPaths and is not
            // canonicalized again here.
            return MacPaths.DefaultGameInstallRoot;
        }
    }
}
