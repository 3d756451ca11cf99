using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;

namespace SelriTo.Web.Middleware;

/// <summary>
/// The origins the widget may be embedded on, read from an admin setting and cached
/// for <see cref="Lifetime"/> rather than read on every request.
/// </summary>
public sealed class WidgetOriginPolicy
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<WidgetOriginPolicy> _logger;
    /// <summary>
    /// There is no lock. Requests arriving after expiry may each load the setting, and the last to
    /// finish is kept.
    /// </summary>
    private IReadOnlyList<WidgetOrigins.Entry>? _entries;
    private DateTime _loadedAt;

    public WidgetOriginPolicy(IServiceScopeFactory scopes, ILogger<WidgetOriginPolicy> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>After saving the setting, so the change applies on the next request rather than half a minute later.</summary>
    public void Invalidate() => _entries = null;

    public async Task<IReadOnlyList<WidgetOrigins.Entry>> GetAsync(CancellationToken ct)
    {
        var cached = _entries;
        if (cached is not null && DateTime.UtcNow - _loadedAt < Lifetime) return cached;

        try
        {
            // The repository is resolved from a new scope on each load and disposed with it.
            using var scope = _scopes.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
            cached = WidgetOrigins.Parse(await settings.LoadSettingAsync("Widget.AllowedDomains", ct));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Keep serving the last good list when one lookup fails; without one, the list is empty.
            _logger.LogWarning(ex, "Could not read the widget's allowed domains");
            // _loadedAt is not updated, so the next request tries the load again.
            return _entries ?? Array.Empty<WidgetOrigins.Entry>();
        }

        _entries = cached;
        // The lifetime counts from when the load finished.
        _loadedAt = DateTime.UtcNow;
        return cached;
    }
}
