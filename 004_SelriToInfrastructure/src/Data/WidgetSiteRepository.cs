/*
 * Reads, saves and deletes the chat widget's site rows. SaveAsync inserts when SiteId is 0 or no
 * row has that id, and otherwise copies the incoming values onto the stored row. Both paths stamp
 * UpdatedAt with one UTC time and clear the tracker after saving.
 */
using Microsoft.EntityFrameworkCore;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Infrastructure.Data;

/// <summary>The chat widget's sites.</summary>
public class WidgetSiteRepository : IWidgetSiteRepository
{
    private readonly SelriToDbContext _db;

    public WidgetSiteRepository(SelriToDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Name order, with SiteId as the tiebreak for equal names.
    /// </summary>
    public async Task<IReadOnlyList<WidgetSite>> GetAllAsync(CancellationToken ct = default)
        => await _db.WidgetSites.AsNoTracking().OrderBy(s => s.Name).ThenBy(s => s.SiteId).ToListAsync(ct);

    public async Task<WidgetSite?> GetAsync(int siteId, CancellationToken ct = default)
        => await _db.WidgetSites.AsNoTracking().FirstOrDefaultAsync(s => s.SiteId == siteId, ct);

    public async Task<WidgetSite> SaveAsync(WidgetSite site, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // A SiteId of 0 skips the lookup; a nonzero id with no stored row is added as new too.
        var row = site.SiteId == 0 ? null : await _db.WidgetSites.FirstOrDefaultAsync(s => s.SiteId == site.SiteId, ct);
        if (row is null)
        {
            site.CreatedAt = now;
            site.UpdatedAt = now;
            _db.WidgetSites.Add(site);
            row = site;
        }
        else
        {
            // The incoming site carries no CreatedAt, so its values are copied onto the stored row.
            var created = row.CreatedAt;
            _db.Entry(row).CurrentValues.SetValues(site);
            // SetValues also copied CreatedAt, so the stored value is put back.
            row.CreatedAt = created;
            row.UpdatedAt = now;
        }
        await _db.SaveChangesAsync(ct);
        _db.ChangeTracker.Clear();
        return row;
    }

    /// <summary>
    /// Deletes in the database without loading the row; an unknown id deletes nothing.
    /// </summary>
    public async Task DeleteAsync(int siteId, CancellationToken ct = default)
        => await _db.WidgetSites.Where(s => s.SiteId == siteId).ExecuteDeleteAsync(ct);
}
