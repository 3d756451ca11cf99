using SelriTo.Core.Interfaces;
using SelriTo.Web.Controllers;

namespace SelriTo.Web.Util;

/// <summary>
/// The admin's IP block list (active, unexpired entries), cached for <see cref="Lifetime"/> so
/// the widget and legacy paths do not read the table on every request. Saving an entry
/// invalidates the cache.
/// </summary>
public static class IpBlockList
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);

    private static volatile Snapshot? _cache;

    private sealed record Snapshot(IReadOnlyList<(string Pattern, DateTime? ExpiresAt)> Entries, DateTime LoadedAt);

    public static void Invalidate() => _cache = null;

    /// <summary>Whether the address falls under an active entry; a failed read blocks nobody.</summary>
    public static async Task<bool> IsBlockedAsync(IServiceProvider services, string? clientIp)
    {
        if (string.IsNullOrWhiteSpace(clientIp)) return false;
        var now = DateTime.UtcNow;
        var cache = _cache;
        if (cache == null || now - cache.LoadedAt > Lifetime)
        {
            try
            {
                using var scope = services.CreateScope();
                var repo = scope.ServiceProvider.GetService<IIpBlockRepository>();
                if (repo == null) return false;
                var rows = await repo.GetActiveAsync(now);
                _cache = cache = new Snapshot(rows.Select(r => (r.Pattern, r.ExpiresAt)).ToList(), now);
            }
            catch
            {
                if (cache == null) return false;
            }
        }
        return cache.Entries.Any(e => (e.ExpiresAt == null || e.ExpiresAt > now) && IpBlockMatcher.Matches(e.Pattern, clientIp));
    }
}
