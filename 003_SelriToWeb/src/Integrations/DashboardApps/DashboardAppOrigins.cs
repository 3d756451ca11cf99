using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.Integrations.DashboardApps;

/// <summary>
/// The app origins allowed into the agent page's CSP <c>frame-src</c>.
/// Resolved on demand from the settings store rather than snapshotted at startup: an app added
/// later would otherwise never get a frame-src entry (silently blocked by the browser) until the
/// web process restarted.
/// </summary>
public sealed class DashboardAppOrigins
{
    /// <summary>
    /// Keeps concurrent first loads down to one settings read.
    /// </summary>
    private readonly SemaphoreSlim _load = new(1, 1);
    private volatile IReadOnlyList<string> _origins;

    public async Task<IReadOnlyList<string>> GetAsync(IServiceProvider services, CancellationToken ct = default)
    {
        // Fast path without the lock; the volatile field makes a value written by Set visible
        // here.
        var cached = _origins;
        if (cached is not null)
            return cached;

        await _load.WaitAsync(ct);
        try
        {
            // Checked again under the lock, since another caller may have finished loading while
            // this one waited.
            if (_origins is not null)
                return _origins;
            using var scope = services.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
            try
            {
                // Loaded once, then maintained by Set below.
                var json = await settings.LoadSettingAsync(DashboardAppRules.SettingName, ct);
                _origins = DashboardAppRules.Origins(DashboardAppRules.Parse(json));
            }
            catch (Exception)
            {
                // A DB hiccup yields an empty list for this request without caching it, so the next
                // agent page tries again instead of every app vanishing until restart.
                return Array.Empty<string>();
            }

            return _origins;
        }
        finally
        {
            _load.Release();
        }
    }

    /// <summary>Called when the registry is saved, so the origin set updates without a restart.</summary>
    public void Set(IEnumerable<DashboardApp> apps) => _origins = DashboardAppRules.Origins(apps);
}
