using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>
/// The registered widget sites, kept for a short while.
/// </summary>
public sealed class WidgetSiteDirectory
{
    /// <summary>How long the loaded list is reused.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<WidgetSiteDirectory> _logger;

    private IReadOnlyList<WidgetSite>? _sites;
    private DateTime _loadedAt;

    public WidgetSiteDirectory(IServiceScopeFactory scopes, ILogger<WidgetSiteDirectory> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>Drop the loaded list so the next reader sees the change at once.</summary>
    public void Invalidate() => _sites = null;

    public async Task<IReadOnlyList<WidgetSite>> GetAllAsync(CancellationToken ct)
    {
        // Read once into a local so the value tested is the value returned, even if Invalidate
        // runs between the two.
        var sites = _sites;
        if (sites is not null && DateTime.UtcNow - _loadedAt < Lifetime)
        {
            return sites;
        }

        try
        {
            using var scope = _scopes.CreateScope();
            // GetService rather than GetRequiredService: with no repository registered, the list
            // is empty instead of an exception, and that empty list is reused for Lifetime.
            var repository = scope.ServiceProvider.GetService<IWidgetSiteRepository>();
            sites = repository is null
                ? []
                : await repository.GetAllAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Keep the last good list. An empty one here disables every widget at once.
            _logger.LogWarning(ex, "Could not read the widget sites");
            // After Invalidate, _sites is null here, so a failed reload returns an empty list.
            return _sites ?? [];
        }

        // The time is set only on success, so a failed read is retried on the very next call.
        _sites = sites;
        _loadedAt = DateTime.UtcNow;
        return sites;
    }

    /// <summary>
    /// A key that normalizes to null returns null without loading the list.
    /// </summary>
    public async Task<WidgetSite?> FindAsync(string? rawKey, CancellationToken ct) =>
        WidgetSites.NormalizeKey(rawKey) is null
            ? null
            : WidgetSites.Find(await GetAllAsync(ct), rawKey);
}
