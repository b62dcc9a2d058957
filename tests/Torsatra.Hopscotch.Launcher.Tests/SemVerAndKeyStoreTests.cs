/*
 * Checks SemVer precedence and rejection of malformed text, and checks that a tester key saved
 * through one protector can be read back only through an equivalent protector.
 */
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;

namespace Torsatra.Hopscotch.Launcher.Tests;

public class SemVerAndKeyStoreTests
{
    /// <summary>
    /// Core numbers compare numerically, so 9 is less than 10. A pre-release ranks below its
    /// release. Numeric identifiers rank below alphanumeric ones. A longer pre-release with an
    /// equal prefix ranks higher. A leading "v" and "+build" metadata still parse.
    /// </summary>
    [Theory]
    [InlineData("1.9.9", "1.10.0")]
    [InlineData("1.0.0-rc.1", "1.0.0")]
    [InlineData("1.0.0-alpha.2", "1.0.0-alpha.10")]
    [InlineData("1.0.0-2", "1.0.0-alpha")]
    [InlineData("1.0.0-alpha", "1.0.0-alpha.1")]
    [InlineData("v1.0.0-beta+build.9", "1.0.0")]
    public void SemVerOrdersBySemVerRules(string lower, string higher)
    {
        Assert.True(SemVer.Parse(lower) < SemVer.Parse(higher));
        // Checking the reverse direction proves the ordering is strict.
        Assert.False(SemVer.Parse(higher) < SemVer.Parse(lower));
    }

    [Theory]
    [InlineData("1.2")]
    [InlineData("1.2.x")]
    [InlineData("1.2.3-")]
    [InlineData("1.2.3-a..b")]
    public void SemVerRejectsMalformedVersions(string text) => Assert.Null(SemVer.ParseOrNull(text));

    [Fact]
    public void TesterKeyStoreReadsOnlyItsOwnProtectorsFormat()
    {
        using var temp = new TempDir();
        var path = temp.Combine("tester-key.bin");
        new TesterKeyStore(temp.Logger(), new TestProtector(7), path).Save("tk-123");

        // A protector built with a different argument cannot read the file, and TryLoad reports
        // false instead of throwing.
        Assert.False(new TesterKeyStore(temp.Logger(), new TestProtector(8), path).TryLoad(out _));
        Assert.True(new TesterKeyStore(temp.Logger(), new TestProtector(7), path).TryLoad(out var key));
        Assert.Equal("tk-123", key);
    }
}
