/*
 * Tests for the install swapper and the manifest service, run against real temporary folders.
 * SetUpAsync lays out an install root with an old build in "current", a newer verified build in
 * ".staging" and a source zip beside them, each folder carrying a manifest written by BuildAsync.
 * The Swapper helper wires the real file system, manifest service and state store into an
 * InstallSwapper with a fixed free-space figure and an optional hook that fires at each SwapStep.
 * The hook can throw to simulate a crash so that RecoverAsync can be tested against the journal
 * left on disk.
 */
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;

namespace Torsatra.Hopscotch.Launcher.Tests;

public class InstallSwapperTests
{
    /// <summary>
    /// Reports every process and every directory as in use and never waits, which makes the swapper
    /// see the game as running.
    /// </summary>
    private sealed class RunningProbe : IProcessProbe
    {
        public bool IsRunning(int processId) => true;
        public bool IsAnythingRunningUnder(string directory, string? primaryExePath) => true;
        public Task WaitForExitAsync(int processId, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>Writes the files and their manifest under <paramref name="root"/>.</summary>
    internal static async Task<FileManifest> BuildAsync(string root, string version, params (string Path, string Text)[] files)
    {
        // Every manifest built here names "game.exe" as the executable and is on the Beta channel,
        // so the staging and current trees differ only in their files and version.
        var manifest = new FileManifest { Version = version, GameExeRelativePath = "game.exe", Channel = Channel.Beta, CreatedUtc = DateTimeOffset.UtcNow };
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
            // Size uses the character count, which equals the byte count only because every test
            // text is ASCII and File.WriteAllText writes UTF-8. The hash and timestamp are read
            // back from the file just written.
            manifest.Files.Add(new ManifestEntry { Path = path, Size = text.Length, Sha256 = await HashUtil.ComputeSha256Async(full, null, default), LastWriteUtc = File.GetLastWriteTimeUtc(full) });
        }

        // The manifest is saved at the path ManifestService derives for this root, which is where
        // the swapper and VerifyAsync look for it.
        await new ManifestService().SaveAsync(manifest, ManifestService.GetManifestPath(root), default);
        return manifest;
    }

    private static async Task<string> SetUpAsync(TempDir temp)
    {
        await BuildAsync(temp.Combine("current"), "1.0.0", ("game.exe", "old"));
        // Staging is one version ahead, has different game.exe contents and adds a nested file, so
        // a finished swap can be told apart from an untouched install.
        await BuildAsync(temp.Combine(".staging"), "1.1.0", ("game.exe", "new"), (Path.Combine("data", "a.pak"), "pak"));
        File.WriteAllText(temp.Combine("build.zip"), "zip");
        return temp.Path;
    }

    /// <summary>
    /// The free-space probe returns the same figure for any path, and the retry delay list is
    /// empty. With no probe given, the real ProcessProbe is used; it finds no game running in a
    /// fresh temp folder.
    /// </summary>
    private static InstallSwapper Swapper(TempDir temp, IProcessProbe? probe = null, long free = long.MaxValue, Action<SwapStep>? hook = null) =>
        new(new PhysicalFileSystem(), probe ?? new ProcessProbe(temp.Logger()), new ManifestService(), new InstallStateStore(), temp.Logger(),
            new SwapOptions { FreeSpaceProbe = _ => free, MoveRetryDelaysMs = [], StepHook = hook });

    /// <summary>
    /// Shared end-state check. The working folders and the journal must be gone. The stored
    /// InstalledVersion must be "1.1.0" after a promotion, and null (or no state file) after a
    /// rollback.
    /// </summary>
    private static async Task AssertSwappedAsync(TempDir temp, string expected)
    {
        Assert.Equal(expected, File.ReadAllText(temp.Combine("current", "game.exe")));
        Assert.False(Directory.Exists(temp.Combine(".backup")));
        Assert.False(Directory.Exists(temp.Combine(".staging")));
        Assert.False(File.Exists(temp.Combine(".hopscotch", "swap.journal.json")));
        var state = await new InstallStateStore().ReadAsync<InstallState>(temp.Combine(".hopscotch", "state.json"), default);
        Assert.Equal(expected == "new" ? "1.1.0" : null, state?.InstalledVersion);
    }

    [Fact]
    public async Task SwapPromotesStagedBuildAndCommitsState()
    {
        using var temp = new TempDir();
        var root = await SetUpAsync(temp);

        var outcome = await Swapper(temp).SwapAsync(new SwapJournal { InstallRoot = root, SourceZipPath = temp.Combine("build.zip") }, null, default);

        Assert.Equal(SwapOutcome.Completed, outcome);
        await AssertSwappedAsync(temp, "new");
        Assert.Equal("pak", File.ReadAllText(temp.Combine("current", "data", "a.pak")));
        // The .trash folder must exist but be empty once cleanup has run.
        Assert.Empty(Directory.GetFileSystemEntries(temp.Combine(".trash")));
        Assert.False(File.Exists(temp.Combine("build.zip")));
    }

    [Theory]
    [InlineData("AfterRetireCurrentJournal", false, SwapOutcome.Completed)]
    [InlineData("AfterRetireCurrentMove", false, SwapOutcome.Completed)]
    [InlineData("AfterPromoteStagingMove", false, SwapOutcome.Completed)]
    [InlineData("AfterCleanupCompleted", false, SwapOutcome.Completed)]
    [InlineData("AfterRetireCurrentMove", true, SwapOutcome.RolledBack)]
    [InlineData("AfterRetireCurrentJournal", false, SwapOutcome.Completed, true)]
    public async Task RecoveryFinishesAnInterruptedSwap(string crashAt, bool stagingLost, SwapOutcome expected, bool earlierBackupLeft = false)
    {
        using var temp = new TempDir();
        var root = await SetUpAsync(temp);
        if (earlierBackupLeft) await BuildAsync(temp.Combine(".backup"), "0.9.0", ("game.exe", "older"));
        // The crash point is parsed by name, so each InlineData string must exactly match a
        // SwapStep member, or Enum.Parse throws.
        var step = Enum.Parse<SwapStep>(crashAt);

        // The hook throws IOException at the chosen step, leaving the journal and folders as they
        // were at that point for RecoverAsync to pick up.
        await Assert.ThrowsAsync<IOException>(() => Swapper(temp, hook: s => { if (s == step) throw new IOException("crash"); })
            .SwapAsync(new SwapJournal { InstallRoot = root }, null, default));
        // Deleting staging after the old build has been moved away leaves nothing to promote, so
        // recovery must restore the old build and report RolledBack.
        if (stagingLost) Directory.Delete(temp.Combine(".staging"), true);
        var journal = await new InstallStateStore().ReadAsync<SwapJournal>(temp.Combine(".hopscotch", "swap.journal.json"), default);

        Assert.Equal(expected, await Swapper(temp).RecoverAsync(journal!, null, default));
        await AssertSwappedAsync(temp, stagingLost ? "old" : "new");
    }

    [Theory]
    [InlineData("running", SwapOutcome.GameRunning)]
    [InlineData("no staging", SwapOutcome.StagingMissing)]
    [InlineData("no manifest", SwapOutcome.StagingUnverified)]
    [InlineData("tampered", SwapOutcome.StagingUnverified)]
    [InlineData("disk full", SwapOutcome.InsufficientDiskSpace)]
    public async Task SwapRefusesBeforeTouchingTheInstall(string situation, SwapOutcome expected)
    {
        using var temp = new TempDir();
        var root = await SetUpAsync(temp);
        if (situation == "no staging") Directory.Delete(temp.Combine(".staging"), true);
        if (situation == "no manifest") File.Delete(ManifestService.GetManifestPath(temp.Combine(".staging")));
        if (situation == "tampered") File.WriteAllText(temp.Combine(".staging", "game.exe"), "tampered");
        // The disk-full case reports only 1024 bytes free, which is below what the staged build
        // needs.
        var swapper = Swapper(temp, situation == "running" ? new RunningProbe() : null, situation == "disk full" ? 1024 : long.MaxValue);

        Assert.Equal(expected, await swapper.SwapAsync(new SwapJournal { InstallRoot = root }, null, default));
        Assert.Equal("old", File.ReadAllText(temp.Combine("current", "game.exe")));
        // No .hopscotch folder means the swapper refused before writing any journal or state.
        Assert.False(Directory.Exists(temp.Combine(".hopscotch")));
    }
}

public class ManifestServiceTests
{
    [Fact]
    public async Task SavedManifestLoadsBackAndVerifyFindsMissingModifiedAndExtraFiles()
    {
        using var temp = new TempDir();
        var pak = Path.Combine("data", "a.pak");
        var saved = await InstallSwapperTests.BuildAsync(temp.Path, "2.0.0-beta.1", ("game.exe", "game"), (pak, "pak1"), ("readme.txt", "hi"));
        var service = new ManifestService();

        var loaded = await service.LoadAsync(ManifestService.GetManifestPath(temp.Path), default);

        Assert.NotNull(loaded);
        Assert.Equal((saved.Version, saved.Channel, saved.CreatedUtc), (loaded.Version, loaded.Channel, loaded.CreatedUtc));
        Assert.Equal(saved.Files.Select(f => (f.Path, f.Size, f.Sha256, f.LastWriteUtc)), loaded.Files.Select(f => (f.Path, f.Size, f.Sha256, f.LastWriteUtc)));
        // An untouched tree verifies with no findings.
        Assert.Empty((await service.VerifyAsync(loaded, temp.Path, null, default)));

        File.Delete(temp.Combine("readme.txt"));
        // "pak1" and "pak2" have the same length, so this change can only be found by comparing
        // hashes, which the full check (quick: false) does.
        File.WriteAllText(temp.Combine(pak), "pak2");
        File.WriteAllText(temp.Combine("data", "extra.bin"), "x");
        var result = await service.VerifyDetailedAsync(loaded, temp.Path, quick: false, null, default);

        Assert.Equal(["readme.txt"], result.Missing);
        Assert.Equal([pak], result.Modified);
        // Extra lists only the added file, so the manifest file saved under the root is not
        // reported as extra.
        Assert.Equal([Path.Combine("data", "extra.bin")], result.Extra);
    }
}
