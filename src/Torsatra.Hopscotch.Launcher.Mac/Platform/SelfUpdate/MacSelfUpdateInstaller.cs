using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Bundles;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;

namespace Torsatra.Hopscotch.Launcher.Mac.Platform.SelfUpdate;

/// <summary>
/// Installs a downloaded launcher (a zip holding the new <c>.app</c>) through a detached bash helper: it waits for
/// this launcher to quit, puts the new bundle in place of the running one and reopens it, logging to the helper log.
/// </summary>
public sealed class MacSelfUpdateInstaller : IInstallerLauncher
{
    internal const string ScriptFileName = "self-update-helper.sh";

    // $1 launcher pid, $2 zip, $3 bundle to replace, $4 log. Tools are called by name.
    private const string Script = """
        #!/bin/bash
        PID="$1"; ZIP="$2"; BUNDLE="$3"; LOG="$4"
        exec >>"$LOG" 2>&1
        log() { echo "$(date -u +%Y-%m-%dT%H:%M:%SZ) $*"; }
        fail() { log "$*; reopening the launcher as it was"; rm -rf "$WORK"; open -n "$BUNDLE"; exit 1; }
        log "waiting for the launcher (pid $PID) to quit"
        while kill -0 "$PID" 2>/dev/null; do sleep 0.5; done
        WORK="$(mktemp -d "$(dirname "$ZIP")/extract.XXXXXX")" || { log "no temporary folder"; exit 1; }
        ditto -x -k "$ZIP" "$WORK" || fail "extracting $ZIP failed"
        NEW="$(find "$WORK" -mindepth 1 -maxdepth 1 -type d -name '*.app' | head -n 1)"
        [ -n "$NEW" ] || fail "no .app bundle in $ZIP"
        OLD="$BUNDLE.old.$$"
        mv "$BUNDLE" "$OLD" || fail "couldn't move $BUNDLE aside"
        if ! mv "$NEW" "$BUNDLE"; then mv "$OLD" "$BUNDLE"; fail "couldn't put the new bundle in place"; fi
        rm -rf "$OLD" "$WORK"
        log "updated $BUNDLE; reopening it"
        open -n "$BUNDLE"
        """;

    private readonly FileLogger _logger;
    private readonly IProcessRunner _processRunner;
    private readonly string _updateDirectory;
    private readonly string _helperLogPath;

    public MacSelfUpdateInstaller(FileLogger logger, IProcessRunner processRunner, string updateDirectory, string helperLogPath)
    {
        _logger = logger;
        _processRunner = processRunner;
        _updateDirectory = updateDirectory;
        _helperLogPath = helperLogPath;
    }

    /// <summary>
    /// Starts the helper for <paramref name="installerPath"/> (the downloaded zip) and returns at once; the caller
    /// then quits. <paramref name="arguments"/> are installer switches, which a bundle swap has no use for.
    /// </summary>
    public void Start(string installerPath, string arguments)
    {
        var bundle = MacBundle.TryGetRunningBundlePath()
            ?? throw new InvalidOperationException("The launcher is not running from an .app bundle, so there is nothing to replace.");
        Directory.CreateDirectory(_updateDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(_helperLogPath)!);
        var scriptPath = Path.Combine(_updateDirectory, ScriptFileName);
        File.WriteAllText(scriptPath, Script.ReplaceLineEndings("\n") + "\n");
        var pid = _processRunner.Start("/bin/bash",
            [scriptPath, Environment.ProcessId.ToString(), Path.GetFullPath(installerPath), bundle, _helperLogPath]);
        _logger.Info($"Self-update helper started (pid {pid}) to replace {bundle} with {installerPath}.");
    }
}
