namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// Last-known-good playtest authorization, persisted so the launcher can fail open during a short
/// outage rather than locking a tester out of a build they can already use.
/// </summary>
public sealed class CachedAccess
{
    /// <summary>When the on-demand check last granted access.</summary>
    public DateTimeOffset AllowedAtUtc { get; set; }
}

/// <summary>
/// Caches the most recent on-demand playtest authorization to disk with a 72-hour grace period.
/// </summary>
public sealed class AccessCache
{
    /// <summary>Length of the grace window in hours.</summary>
    public const int GracePeriodHours = 72;

    /// <summary>Grace window during which a cached authorization still permits launch (72 hours).</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromHours(GracePeriodHours);

    private readonly InstallStateStore _store;
    private readonly string _path;

    /// <summary>Creates the cache at the conventional <c>access-cache.json</c> path.</summary>
    public AccessCache(InstallStateStore store)
        : this(store, DefaultPath())
    {
    }

    /// <summary>
    /// Lets the cache file live somewhere other than the default location.
    /// </summary>
    internal AccessCache(InstallStateStore store, string path)
    {
        _store = store;
        _path = path;
    }

    private static string DefaultPath()
    {
        // Resolves to <data root>/NorreNor/HopscotchLauncher/access-cache.json. Renaming any
        // segment leaves existing caches unread.
        return Path.Combine(LauncherDataRoot.LocalApplicationData, "NorreNor", "HopscotchLauncher", "access-cache.json");
    }

    /// <summary>Loads the cached authorization, or <see langword="null"/> when none exists or it is corrupt.</summary>
    public Task<CachedAccess?> LoadAsync(CancellationToken cancellationToken)
    {
        return _store.ReadAsync<CachedAccess>(_path, cancellationToken);
    }

    /// <summary>Records a successful (authorized) check against the given time.</summary>
    public Task SaveSuccessAsync(DateTimeOffset allowedAtUtc, CancellationToken cancellationToken)
    {
        // Overwrites any previous record. Only the grant time is stored.
        return _store.WriteAsync(new CachedAccess { AllowedAtUtc = allowedAtUtc }, _path, cancellationToken);
    }

    /// <summary>
    /// Deletes the cached authorization, so a key change or removal cannot inherit prior access within
    /// the grace window. Missing file is a no-op.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken)
    {
        // File.Delete throws when the parent folder is missing, so this check keeps a missing
        // cache a no-op. The work is synchronous despite the Task return.
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }

        return Task.CompletedTask;
    }

    /// <summary>True when <paramref name="cachedAtUtc"/> is no more than 72 hours before <paramref name="nowUtc"/>.</summary>
    public static bool IsWithinGrace(DateTimeOffset cachedAtUtc, DateTimeOffset nowUtc)
    {
        // The boundary is inclusive: cached Monday 00:00, checked Thursday 00:00 is exactly 72h
        // and returns true; one tick later returns false. A cachedAtUtc later than nowUtc gives a
        // negative span and also returns true.
        return nowUtc - cachedAtUtc <= GracePeriod;
    }
}
