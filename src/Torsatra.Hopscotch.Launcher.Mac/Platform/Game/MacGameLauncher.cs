using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;

namespace Torsatra.Hopscotch.Launcher.Mac.Platform.Game;

/// <summary>
/// Finds and starts the game, a <c>.app</c> bundle at the top of the game directory. The bundle's executable
/// is started directly, so the launcher holds its process and can await its exit.
/// </summary>
public sealed class MacGameLauncher : IGameLauncher
{
    private readonly FileLogger _logger;
    private readonly IProcessRunner _processRunner;
    private readonly InstallStateStore _stateStore;
    private readonly string _statePath;
    private readonly ConcurrentDictionary<int, GameSession> _sessions = new();

    public MacGameLauncher(FileLogger logger, IProcessRunner processRunner, InstallStateStore stateStore, string statePath)
    {
        _logger = logger;
        _processRunner = processRunner;
        _stateStore = stateStore;
        _statePath = statePath;
    }

    /// <summary>The executable inside the game's bundle; the preferred relative path wins when it exists.</summary>
    public ExeDiscoveryResult DiscoverGameExe(string gameDirectory, string preferredRelativePath)
    {
        if (!string.IsNullOrWhiteSpace(preferredRelativePath) && File.Exists(Path.Combine(gameDirectory, preferredRelativePath)))
        {
            return Found(gameDirectory, Path.Combine(gameDirectory, preferredRelativePath));
        }

        if (!Directory.Exists(gameDirectory))
        {
            return new ExeDiscoveryResult(ExeDiscoveryStatus.NotFound, null, null, []);
        }

        var bundles = Directory.EnumerateDirectories(gameDirectory, "*.app", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive })
            .Order(StringComparer.Ordinal);
        var executables = bundles.Select(FindBundleExecutable).OfType<string>().ToList();
        return executables.Count switch
        {
            0 => new ExeDiscoveryResult(ExeDiscoveryStatus.NotFound, null, null, []),
            1 => Found(gameDirectory, executables[0]),
            _ => new ExeDiscoveryResult(ExeDiscoveryStatus.Ambiguous, null, null,
                executables.Select(exe => Path.GetRelativePath(gameDirectory, exe)).ToList()),
        };
    }

    /// <summary>Starts the game and keeps its session for <see cref="TryTakeSession"/>; gives its process id.</summary>
    public async Task<int> LaunchAsync(string gameExePath, string arguments, CancellationToken cancellationToken)
    {
        var session = await StartAsync(gameExePath, arguments, cancellationToken);
        _sessions[session.ProcessId] = session;
        return session.ProcessId;
    }

    /// <summary>Starts the game in its executable's folder with the arguments as given; the caller owns the session.</summary>
    public async Task<GameSession> StartAsync(string gameExePath, string arguments, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var startInfo = new ProcessStartInfo(gameExePath)
        {
            Arguments = arguments,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(gameExePath) ?? string.Empty,
        };
        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"The game at '{gameExePath}' could not be started.");
        var session = new GameSession(process);
        _logger.Info($"Game started (pid {session.ProcessId}): {gameExePath}");
        await RecordPlayAsync(session.StartedUtc);
        return session;
    }

    /// <summary>Hands over the session of a game this launcher started, once; false for any other process id.</summary>
    public bool TryTakeSession(int processId, [NotNullWhen(true)] out GameSession? session) =>
        _sessions.TryRemove(processId, out session);

    /// <summary>Counts the play in the install state. A failure is only logged: the game is already running.</summary>
    private async Task RecordPlayAsync(DateTimeOffset startedUtc)
    {
        try
        {
            var state = await _stateStore.ReadAsync<InstallState>(_statePath, CancellationToken.None) ?? new InstallState();
            state.LastPlayedUtc = startedUtc;
            state.PlayCount++;
            await _stateStore.WriteAsync(state, _statePath, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Couldn't record the play in '{_statePath}': {ex.Message}");
        }
    }

    private static ExeDiscoveryResult Found(string gameDirectory, string exePath) =>
        new(ExeDiscoveryStatus.Found, exePath, Path.GetRelativePath(gameDirectory, exePath), [Path.GetRelativePath(gameDirectory, exePath)]);

    /// <summary><c>Contents/MacOS/&lt;CFBundleExecutable&gt;</c>, else the only file in <c>Contents/MacOS</c>, else null.</summary>
    private string? FindBundleExecutable(string bundlePath)
    {
        var macOsDirectory = Path.Combine(bundlePath, "Contents", "MacOS");
        if (!Directory.Exists(macOsDirectory))
        {
            return null;
        }

        var name = ReadBundleExecutableName(Path.Combine(bundlePath, "Contents", "Info.plist"));
        if (name is not null && File.Exists(Path.Combine(macOsDirectory, name)))
        {
            return Path.Combine(macOsDirectory, name);
        }

        var files = Directory.GetFiles(macOsDirectory);
        return files.Length == 1 ? files[0] : null;
    }

    /// <summary>CFBundleExecutable from an XML plist; a binary one is turned into XML by <c>plutil</c> first.</summary>
    private string? ReadBundleExecutableName(string plistPath)
    {
        try
        {
            if (!File.Exists(plistPath))
            {
                return null;
            }

            var text = File.ReadAllText(plistPath);
            if (text.StartsWith("bplist", StringComparison.Ordinal))
            {
                var converted = _processRunner.Run("plutil", ["-convert", "xml1", "-o", "-", plistPath]);
                if (converted.ExitCode != 0)
                {
                    return null;
                }

                text = converted.StandardOutput;
            }

            var key = XDocument.Parse(text).Descendants("key").FirstOrDefault(k => k.Value == "CFBundleExecutable");
            var value = (key?.NextNode as XElement)?.Value;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Couldn't read '{plistPath}': {ex.Message}");
            return null;
        }
    }
}
