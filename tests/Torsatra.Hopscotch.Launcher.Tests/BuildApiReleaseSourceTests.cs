/*
 * Tests that BuildApiReleaseSource turns a Build API answer into a release or a typed denial. Each
 * test builds its source through the Source helper. That helper's handler gives every request the
 * same status and body and records each request, so a test can check both the parsed result and
 * what was sent.
 */
using System.Net;
using Torsatra.Hopscotch.Launcher.Core.Models;
using Torsatra.Hopscotch.Launcher.Core.Services;

namespace Torsatra.Hopscotch.Launcher.Tests;

public class BuildApiReleaseSourceTests
{
    /// <summary>
    /// Saves the tester key only when one is given, so a null key sends the request with no
    /// Authorization header. The key file lives in the test's temp folder.
    /// </summary>
    private static (BuildApiReleaseSource Source, TestHandler Handler) Source(TempDir temp, string? key, HttpStatusCode status, string body)
    {
        var keys = new TesterKeyStore(temp.Logger(), new TestProtector(), temp.Combine("tester-key.bin"));
        if (key is not null) keys.Save(key);
        var handler = new TestHandler(_ => TestHandler.Json(status, body));
        return (new BuildApiReleaseSource(BuildApiHttpFactory.Create(handler), keys, temp.Logger()), handler);
    }

    [Fact]
    public async Task ActiveBuildBecomesAReleaseWithItsAssetAndHash()
    {
        using var temp = new TempDir();
        var (source, handler) = Source(temp, "tk-123", HttpStatusCode.OK,
            """{"version":"1.4.0-beta.2","size_bytes":2048,"sha256":"ab12","download_url":"https://cdn.test/b.zip","notes":"Fixes"}""");

        var release = await source.GetLatestAsync(Channel.Playtest, default);

        var request = handler.Requests.Single();
        // With no platform given to the source, the request asks for win64.
        Assert.Equal(new Uri(BuildApiHttpFactory.ApiBase, "build?platform=win64"), request.RequestUri);
        Assert.Equal("Bearer tk-123", request.Headers.Authorization?.ToString());
        Assert.NotNull(release);
        // The version's beta.2 tag comes back as a prerelease, and the hash passes through as
        // given.
        Assert.Equal((new SemVer(1, 4, 0, "beta.2"), true, "ab12"), (release.Version, release.IsPrerelease, release.ExpectedSha256));
        // The asset's name combines platform and version (Hopscotch-win64-1.4.0-beta.2.zip), and
        // its digest gains a sha256: prefix.
        Assert.Equal(("Hopscotch-win64-1.4.0-beta.2.zip", 2048L, "sha256:ab12", "https://cdn.test/b.zip"),
            (release.SelectedAsset!.Name, release.SelectedAsset.Size, release.SelectedAsset.Digest, release.SelectedAsset.ApiUrl));
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "missing_key", BuildDenialReason.MissingKey)]
    [InlineData(HttpStatusCode.NotFound, "no_build", BuildDenialReason.NoBuild)]
    [InlineData(HttpStatusCode.Forbidden, "something_new", BuildDenialReason.Unknown)]
    public async Task StructuredDenialIsThrownWithItsReason(HttpStatusCode status, string code, BuildDenialReason expected)
    {
        using var temp = new TempDir();
        var (source, handler) = Source(temp, null, status, $$"""{"available":false,"reason":"{{code}}","message":"closed"}""");

        var ex = await Assert.ThrowsAsync<ReleaseSourceException>(() => source.GetLatestAsync(Channel.Playtest, default));

        Assert.Equal(expected, ex.Reason);
        // The server's message field ends the exception message, in parentheses.
        Assert.EndsWith("(closed)", ex.Message);
        // No key was saved, so the request carried no Authorization header.
        Assert.Null(handler.Requests.Single().Headers.Authorization);
    }
}
