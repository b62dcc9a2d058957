using System.Diagnostics.CodeAnalysis;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>The mission server's address, taken from the <see cref="LauncherConfig.MissionUrl"/> setting.</summary>
public static class MissionEndpoint
{
    /// <summary>The configured address in its normal form, or the default when the setting isn't a usable address.</summary>
    public static string Resolve(LauncherConfig config) =>
        TryNormalize(config.MissionUrl, out var url) ? url : LauncherConfig.DefaultMissionUrl;

    /// <summary>An absolute http(s) address, trimmed and without a trailing slash.</summary>
    public static bool TryNormalize(string? input, [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        if (!Uri.TryCreate(input?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(uri.Host))
        {
            return false;
        }

        normalized = uri.AbsoluteUri.TrimEnd('/');
        return true;
    }
}
