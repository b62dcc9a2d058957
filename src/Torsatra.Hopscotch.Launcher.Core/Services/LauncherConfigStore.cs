/*
 * Reads and writes the launcher's settings object at one file path fixed at construction, through
 * the shared InstallStateStore. Loading falls back to a new default LauncherConfig when the read
 * yields null. It writes those defaults to disk only when no file existed beforehand.
 */
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

public sealed class LauncherConfigStore
{
    private readonly InstallStateStore _store;
    private readonly FileLogger _logger;
    private readonly string _configPath;

    public LauncherConfigStore(InstallStateStore store, FileLogger logger)
        : this(store, logger, DefaultConfigPath())
    {
    }

    /// <summary>
    /// Takes the path directly; the public constructor passes the per-user default built by
    /// DefaultConfigPath.
    /// </summary>
    internal LauncherConfigStore(InstallStateStore store, FileLogger logger, string configPath)
    {
        _store = store;
        _logger = logger;
        _configPath = configPath;
    }

    private static string DefaultConfigPath()
    {
        var appData = LauncherDataRoot.LocalApplicationData;
        var dir = Path.Combine(appData, "NorreNor", "HopscotchLauncher");
        return Path.Combine(dir, "launcher.config.json");
    }

    public async Task<LauncherConfig> LoadAsync(CancellationToken cancellationToken)
    {
        // Existence is checked before reading, so a file that is present but reads back as null is
        // left untouched rather than overwritten with defaults.
        var configExisted = File.Exists(_configPath);
        var loaded = await _store.ReadAsync<LauncherConfig>(_configPath, cancellationToken);
        if (loaded is not null)
        {
            return loaded;
        }

        var defaults = new LauncherConfig();
        if (!configExisted)
        {
            await _store.WriteAsync(defaults, _configPath, cancellationToken);
        }

        return defaults;
    }

    public Task SaveAsync(LauncherConfig config, CancellationToken cancellationToken)
    {
        return _store.WriteAsync(config, _configPath, cancellationToken);
    }
}
