/*
 * Tests for the macOS platform layer. They cover the install-root validation and canonicalization
 * rules, tester-key storage through a Keychain-backed protector, and game-bundle executable
 * discovery. They also cover launching through a real process and detecting the running app
 * bundle, and they check that the DI container builds. FakeKeychain replaces the "security"
 * command-line tool with an in-memory dictionary and records each call, so the tests can assert
 * the exact command sequence. The launch tests write small shell scripts into fake .app bundles.
 * Each script records its working directory and exits with a known code.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;
using Torsatra.Hopscotch.Launcher.Mac.Composition;
using Torsatra.Hopscotch.Launcher.Mac.Platform;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Bundles;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Game;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Security;
using Torsatra.Hopscotch.Launcher.Mac.ViewModels;

namespace Torsatra.Hopscotch.Launcher.Tests;

/// <summary>Answers <c>security</c> find/add-generic-password from memory, as the login Keychain would.</summary>
sealed class FakeKeychain : IProcessRunner
{
    /// <summary>
    /// Stored passwords, keyed "service/account" taken from the -s and -a argument values.
    /// </summary>
    public Dictionary<string, string> Items { get; } = [];
    public List<string> Calls { get; } = [];

    public ProcessResult Run(string fileName, IReadOnlyList<string> a)
    {
        // Index 6 is the password that follows -w on an add call, so it is masked before the call
        // is recorded.
        Calls.Add($"{fileName} {string.Join(' ', a.Select((x, i) => i == 6 ? "<pw>" : x))}");
        var item = $"{a[2]}/{a[4]}";
        // A lookup that misses returns exit code 44 with a "could not be found" message. A hit
        // returns the password with a trailing newline, as the real tool prints it.
        if (a[0] == "find-generic-password")
            return Items.TryGetValue(item, out var pw) ? new(0, pw + "\n", "") : new(44, "", "could not be found");
        // Any command other than a find is treated as an add-or-update that stores argument 6.
        Items[item] = a[6];
        return new(0, "", "");
    }

    public int Start(string fileName, IReadOnlyList<string> arguments) => throw new NotSupportedException();
}

public class MacPlatformTests
{
    [Theory]
    [InlineData("", "empty")]
    [InlineData("games/hop", "absolute")]
    [InlineData("///", "root of the disk")]
    [InlineData("~", "home folder")]
    [InlineData("/Users/x/Foo.APP/data", "app bundle")]
    [InlineData("/usr/local/hop", "system folder")]
    [InlineData("/Applications", "system folder")]
    [InlineData("/usrdata/hop", null)]
    [InlineData("default", null)]
    public void InstallRootRules(string path, string? error)
    {
        // "~" becomes the home folder with a trailing slash, so the home-folder rule must still
        // match when a separator follows. "default" becomes the platform's default root, which
        // must pass.
        path = path switch
        {
            "~" => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/",
            "default" => MacPaths.DefaultGameInstallRoot,
            _ => path,
        };
        // ValidateInstallRoot returns null for an acceptable root and otherwise a message
        // containing the reason phrase. The cases show that ".APP" matches regardless of case and
        // that "/usrdata" is not treated as a match for "/usr".
        var result = SettingsViewModel.ValidateInstallRoot(path);
        if (error is null) Assert.Null(result);
        else Assert.Contains(error, result);
    }

    [Fact]
    public void CanonicalizeResolvesDotsAndLinksSoALinkIntoASystemFolderIsRefused()
    {
        using var temp = new TempDir();
        Directory.CreateDirectory(temp.Combine("real"));
        Directory.CreateSymbolicLink(temp.Combine("link"), temp.Combine("real"));
        Directory.CreateSymbolicLink(temp.Combine("sys"), "/usr");

        // Dots are resolved, the "link" symlink is followed to "real", and the trailing slash is
        // dropped. The final "game" folder need not exist.
        Assert.Equal(temp.Combine("real", "game"), SettingsViewModel.CanonicalizeInstallRoot(temp.Path + "/./x/../link/game/"));
        // Going above the root stops at "/".
        Assert.Equal("/", SettingsViewModel.CanonicalizeInstallRoot("/a/../.."));
        // A relative path is returned unchanged. It is left for ValidateInstallRoot to reject.
        Assert.Equal("rel/../x", SettingsViewModel.CanonicalizeInstallRoot("rel/../x"));
        // The link into /usr resolves to its target, so validation sees the real system folder and
        // not the temp path.
        var viaLink = SettingsViewModel.CanonicalizeInstallRoot(temp.Combine("sys", "hop"));
        Assert.Equal("/usr/hop", viaLink);
        Assert.Contains("system folder", SettingsViewModel.ValidateInstallRoot(viaLink));
    }

    [Fact]
    public void TesterKeyRoundTripsThroughTheKeychainProtector()
    {
        using var temp = new TempDir();
        var keychain = new FakeKeychain();
        var path = temp.Combine("tester-key.bin");
        // Save protects the key with a protector whose secret lives in the fake Keychain, and
        // writes the result to the file.
        new TesterKeyStore(temp.Logger(), new KeychainSecretProtector(keychain, temp.Logger()), path).Save("HOP-1234-abcd");

        // A new protector (the next start) finds the same key in the Keychain.
        var reader = new TesterKeyStore(temp.Logger(), new KeychainSecretProtector(keychain, temp.Logger()), path);
        Assert.True(reader.TryLoad(out var key));
        Assert.Equal("HOP-1234-abcd", key);
        // The file holds only protected bytes, never the plain key text.
        Assert.DoesNotContain("HOP-1234", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        // The first protector looks up its secret, misses, and adds one with -U. The second
        // protector only looks it up, which shows that the secret persists in the Keychain between
        // starts.
        Assert.Equal(
        [
            "security find-generic-password -s NorreNor.HopscotchLauncher -a secret-protector-key -w",
            "security add-generic-password -s NorreNor.HopscotchLauncher -a secret-protector-key -w <pw> -U",
            "security find-generic-password -s NorreNor.HopscotchLauncher -a secret-protector-key -w",
        ], keychain.Calls);
        // The single stored Keychain item is 64 characters long.
        Assert.Equal(64, keychain.Items.Single().Value.Length);
    }

    [Theory]
    [InlineData("other-format")]
    [InlineData("short")]
    [InlineData("other-key")]
    public void KeychainProtectorRefusesPayloadsItDidNotMake(string kind)
    {
        using var temp = new TempDir();
        var protector = new KeychainSecretProtector(new FakeKeychain(), temp.Logger());
        var secret = Encoding.UTF8.GetBytes("a secret of some length");
        // Three payloads are built for the protector to refuse: one made by a different protector,
        // a bare 27-byte buffer, and one made by a Keychain protector with its own empty keychain,
        // and so a different secret.
        var payload = kind switch
        {
            "other-format" => new TestProtector().Protect(secret.Concat(new byte[28]).ToArray()),
            "short" => new byte[27],
            _ => new KeychainSecretProtector(new FakeKeychain(), temp.Logger()).Protect(secret),
        };
        // ThrowsAny accepts CryptographicException or any type derived from it.
        Assert.ThrowsAny<CryptographicException>(() => protector.Unprotect(payload));
    }

    static void Bundle(string gameDir, string name, string? plistExe, params string[] files)
    {
        var macOs = Path.Combine(gameDir, name, "Contents", "MacOS");
        Directory.CreateDirectory(macOs);
        // Each script writes its working directory to the file named by its first argument and
        // exits with code 3. The launch test checks both.
        foreach (var f in files) File.WriteAllText(Path.Combine(macOs, f), "#!/bin/sh\npwd > \"$1\"\nexit 3\n");
        // A null plistExe leaves the bundle without an Info.plist, so the bundle has no
        // CFBundleExecutable entry.
        if (plistExe is not null)
            File.WriteAllText(Path.Combine(gameDir, name, "Contents", "Info.plist"),
                $"<?xml version=\"1.0\"?><plist version=\"1.0\"><dict><key>CFBundleName</key><string>x</string><key>CFBundleExecutable</key><string>{plistExe}</string></dict></plist>");
    }

    [Theory]
    [InlineData(0, ExeDiscoveryStatus.NotFound, null)]
    [InlineData(1, ExeDiscoveryStatus.Found, "Hopscotch.app/Contents/MacOS/Hopscotch")]
    [InlineData(2, ExeDiscoveryStatus.Ambiguous, null)]
    public void DiscoversTheGameBundlesExecutable(int bundles, ExeDiscoveryStatus status, string? relative)
    {
        using var temp = new TempDir();
        var game = temp.Combine("current");
        Directory.CreateDirectory(game);
        // A plain folder without the .app layout must not count as a candidate.
        Directory.CreateDirectory(temp.Combine("current", "NotABundle"));
        // crashpad_handler sits beside the real executable. The candidate count still equals the
        // number of bundles, so only the executable named in Info.plist is picked.
        if (bundles >= 1) Bundle(game, "Hopscotch.app", "Hopscotch", "Hopscotch", "crashpad_handler");
        if (bundles >= 2) Bundle(game, "Other.app", null, "Other");
        var launcher = new MacGameLauncher(temp.Logger(), new ProcessRunner(), new InstallStateStore(), temp.Combine("state.json"));

        // The hint path does not exist, so discovery has to scan the install.
        var result = launcher.DiscoverGameExe(game, "missing/exe");

        Assert.Equal(status, result.Status);
        Assert.Equal(relative, result.RelativePath);
        Assert.Equal(bundles, result.Candidates.Count);
        if (bundles == 2)
        {
            Assert.Contains("Other.app/Contents/MacOS/Other", result.Candidates);
            // When several bundles are found, a hint that points at an existing executable settles
            // the ambiguity.
            Assert.Equal(ExeDiscoveryStatus.Found, launcher.DiscoverGameExe(game, "Other.app/Contents/MacOS/Other").Status);
        }
    }

    [Fact]
    public async Task LaunchStartsTheExecutableHandsOverItsSessionOnceAndCountsThePlay()
    {
        using var temp = new TempDir();
        var game = temp.Combine("current");
        Bundle(game, "Hopscotch.app", "Hopscotch", "Hopscotch");
        var exe = Path.Combine(game, "Hopscotch.app", "Contents", "MacOS", "Hopscotch");
        // The script must be executable, because the launcher starts it directly.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var store = new InstallStateStore();
        var statePath = temp.Combine(".hopscotch", "state.json");
        // Seeding PlayCount at 2 lets the test see that one launch adds exactly one.
        await store.WriteAsync(new InstallState { PlayCount = 2 }, statePath, CancellationToken.None);
        var launcher = new MacGameLauncher(temp.Logger(), new ProcessRunner(), store, statePath);

        var pid = await launcher.LaunchAsync(exe, temp.Combine("cwd.txt"), CancellationToken.None);

        // The session for a pid can be taken only once. A second take fails.
        Assert.True(launcher.TryTakeSession(pid, out var session));
        Assert.False(launcher.TryTakeSession(pid, out _));
        using (session)
            Assert.Equal(3, await session.WaitForExitAsync(CancellationToken.None));
        // The game was started with its MacOS folder as the working directory.
        Assert.Equal(Path.GetDirectoryName(exe), File.ReadAllText(temp.Combine("cwd.txt")).Trim());
        var state = await store.ReadAsync<InstallState>(statePath, CancellationToken.None);
        Assert.Equal(3, state!.PlayCount);
        Assert.NotNull(state.LastPlayedUtc);
    }

    /// <summary>
    /// Only a base directory of the form X.app/Contents/MacOS yields the bundle path. A build
    /// output folder, or Contents/MacOS outside a .app, yields null.
    /// </summary>
    [Theory]
    [InlineData("/Applications/NorreNor.app/Contents/MacOS/", "/Applications/NorreNor.app")]
    [InlineData("/src/bin/Debug/net10.0/", null)]
    [InlineData("/x/Contents/MacOS/", null)]
    public void RunningBundleIsFoundOnlyInsideAnApp(string baseDirectory, string? bundle) =>
        Assert.Equal(bundle, MacBundle.TryGetBundlePath(baseDirectory));

    [Fact]
    public void ServiceRegistrationResolvesTheWindowsViewModels()
    {
        using var temp = new TempDir();
        var services = new ServiceCollection();
        ServiceRegistration.ConfigureServices(services);
        // Replaces only the factory that reads the user's config from disk; ValidateOnBuild checks the windows too.
        services.AddSingleton(new LauncherConfig { InstallRoot = temp.Path });
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

        // Resolving both view models proves their dependency graphs are complete.
        Assert.NotNull(provider.GetRequiredService<MainViewModel>());
        Assert.NotNull(provider.GetRequiredService<SettingsViewModel>());
    }
}
