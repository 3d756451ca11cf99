/*
 * Keeps an in-memory copy of the help center portals, reloaded from IHelpCenterRepository at most
 * once per 60 seconds, and answers lookups by slug, id or host from that copy. GetPortalsAsync
 * checks the cache age without locking, then checks it again under a one-slot semaphore, so
 * callers arriving together share a single load. NotifyChanged increments the version, expires the
 * cache so the next read reloads, and raises Changed, logging any exception a handler throws
 * instead of rethrowing it. If a load fails, the previous list keeps being served.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SelriTo.Web.HelpCenter;

/// <summary>
/// Cached access to help center portal metadata.
/// </summary>
public sealed class HelpCenterState
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(60);
    public const string WidgetPortalSetting = "HelpCenter.WidgetPortalId";

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<HelpCenterState> _logger;
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    private IReadOnlyList<HelpCenterPortal> _portals = Array.Empty<HelpCenterPortal>();
    /// <summary>
    /// MinValue makes the cache look expired, so the first GetPortalsAsync call always loads.
    /// </summary>
    private DateTime _loadedAt = DateTime.MinValue;
    private long _version;

    public HelpCenterState(IServiceScopeFactory scopes, ILogger<HelpCenterState> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>Raised when help center data has changed.</summary>
    public event Action? Changed;

    public long Version => Interlocked.Read(ref _version);

    public void NotifyChanged()
    {
        Interlocked.Increment(ref _version);
        // Resetting the timestamp forces a reload on the next read, whatever the cache's age.
        _loadedAt = DateTime.MinValue;
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Help center change handler failed");
        }
    }

    public async Task<IReadOnlyList<HelpCenterPortal>> GetPortalsAsync(CancellationToken ct = default)
    {
        if (DateTime.UtcNow - _loadedAt < CacheLifetime)
            return _portals;

        await _loadLock.WaitAsync(ct);
        try
        {
            // A caller that waited on the lock may find another caller has already refreshed the
            // list, so the age is checked again.
            if (DateTime.UtcNow - _loadedAt < CacheLifetime)
                return _portals;

            try
            {
                // Each load gets its own scope, which resolves the repository and is disposed when
                // the load ends.
                using var scope = _scopes.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<IHelpCenterRepository>();
                _portals = await repo.GetPortalsAsync(ct);
            }
            catch (Exception ex)
            {
                // The line below sets _loadedAt to 55 seconds ago, so for the next 5 seconds
                // callers get the old list (empty if no load has succeeded) before a retry.
                _logger.LogDebug(ex, "Could not load help center portals");
                // Back off briefly after a failure so the database is not
                // queried on every request while it is unavailable.
                _loadedAt = DateTime.UtcNow - CacheLifetime + TimeSpan.FromSeconds(5);
                return _portals;
            }

            _loadedAt = DateTime.UtcNow;
            return _portals;
        }
        finally
        {
            _loadLock.Release();
        }
    }

    public async Task<HelpCenterPortal?> FindBySlugAsync(string slug, CancellationToken ct = default)
    {
        var portals = await GetPortalsAsync(ct);
        // The slug match ignores case, and the first match wins if slugs repeat.
        return portals.FirstOrDefault(p => string.Equals(p.Slug, slug, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<HelpCenterPortal?> FindByIdAsync(int id, CancellationToken ct = default)
    {
        var portals = await GetPortalsAsync(ct);
        return portals.FirstOrDefault(p => p.PortalId == id);
    }

    /// <summary>
    /// Maps a request host to a help center portal using the portal's CustomDomain.
    /// </summary>
    public async Task<HelpCenterPortal?> FindByHostAsync(string host, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(host))
            return null;

        var portals = await GetPortalsAsync(ct);
        if (portals.Count == 0)
            return null;

        // Portals with a null or empty CustomDomain never match, and the host must equal the whole
        // domain, ignoring case.
        return portals.FirstOrDefault(p =>
            p.CustomDomain is { Length: > 0 } domain
            && string.Equals(domain, host, StringComparison.OrdinalIgnoreCase));
    }
}
