namespace Torsatra.Hopscotch.Launcher.Core;

/// <summary>
/// Resolves the per-user application-data root the launcher persists state under, with a
/// macOS-correct resolution.
/// </summary>
/// <remarks>
/// <para>
/// On Windows and Linux <see cref="Environment.SpecialFolder.LocalApplicationData"/> resolves to the
/// canonical per-user data location (<c>%LOCALAPPDATA%</c> / <c>~/.local/share</c>), so that value is
/// used as is.
/// </para>
/// <para>
/// On macOS .NET's <see cref="Environment.SpecialFolder.LocalApplicationData"/> resolves to
/// <c>~/.local/share</c>, but the accepted macOS location for user application data is
/// <c>~/Library/Application Support</c>. Therefore on macOS this value is
/// <c>&lt;home&gt;/Library/Application Support</c>, where the home directory comes from
/// <see cref="Environment.SpecialFolder.UserProfile"/> or, failing that, the <c>HOME</c> environment
/// variable.
/// </para>
/// </remarks>
public static class LauncherDataRoot
{
    /// <summary>
    /// The per-user application-data root the launcher persists state under. On macOS this is
    /// <c>&lt;home&gt;/Library/Application Support</c>; elsewhere it is
    /// <see cref="Environment.SpecialFolder.LocalApplicationData"/>.
    /// </summary>
    public static string LocalApplicationData { get; } = Resolve();

    /// <summary>
    /// Resolves the per-user application-data root. Separated from the property initializer so the
    /// resolution is obvious and trivially auditable; the property carries the doc.
    /// </summary>
    private static string Resolve()
    {
        // Only macOS gets a composed path; every other OS returns the .NET mapping unchanged.
        if (OperatingSystem.IsMacOS())
        {
            // The .NET-mapped LocalApplicationData is ~/.local/share on macOS, which is the
            // WRONG location for a native macOS app. The accepted location is ~/Library/Application
            // Support. Compose from the resolved home directory rather than a hardcoded path.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // GetFolderPath returns an empty string when the folder cannot be resolved. If HOME is
            // also unset, home stays empty and the result is the relative path
            // "Library/Application Support".
            if (string.IsNullOrEmpty(home))
            {
                // Fall back to the conventional HOME env var.
                home = Environment.GetEnvironmentVariable("HOME") ?? string.Empty;
            }

            // For example, home "/Users/tester" gives "/Users/tester/Library/Application Support".
            return Path.Combine(home, "Library", "Application Support");
        }

        // Windows: LocalApplicationData = %LOCALAPPDATA%. Linux: ~/.local/share.
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
