/*
 * Tests that LauncherConfigStore gives defaults when the config file is missing or unreadable, and
 * that a saved value comes back on reload. Only a missing file is written out with the defaults; a
 * corrupt one is left as it was.
 */
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;

namespace Torsatra.Hopscotch.Launcher.Tests;

public class ConfigStoreTests
{
    [Fact]
    public async Task MissingConfigLoadsDefaultsAndWritesThem()
    {
        using var temp = new TempDir();
        var path = temp.Combine("launcher.config.json");
        var store = new LauncherConfigStore(new InstallStateStore(), temp.Logger(), path);

        var config = await store.LoadAsync(CancellationToken.None);

        Assert.Equal(Channel.Playtest, config.Channel);
        Assert.True(config.LauncherSelfUpdate);
        Assert.Equal(LauncherConfig.DefaultMissionUrl, config.MissionUrl);
        // Loading a missing file writes the defaults to it.
        Assert.True(File.Exists(path));

        config.LaunchArguments = "-windowed";
        await store.SaveAsync(config, CancellationToken.None);
        // A value saved through the same store comes back on the next load.
        Assert.Equal("-windowed", (await store.LoadAsync(CancellationToken.None)).LaunchArguments);
    }

    [Fact]
    public async Task CorruptConfigGivesDefaultsAndIsLeftAlone()
    {
        using var temp = new TempDir();
        var path = temp.Combine("launcher.config.json");
        File.WriteAllText(path, "{ not json");
        var store = new LauncherConfigStore(new InstallStateStore(), temp.Logger(), path);

        var config = await store.LoadAsync(CancellationToken.None);

        Assert.True(config.MinimizeToTrayOnPlay);
        // The corrupt file isn't replaced by the defaults.
        Assert.Equal("{ not json", File.ReadAllText(path));
    }
}
