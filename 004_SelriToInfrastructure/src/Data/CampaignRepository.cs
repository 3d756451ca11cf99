/*
 * Stores and queries campaigns and their per-visitor delivery records through the EF Core context.
 * Writes made through the change tracker detach the entity after saving, so the same context can
 * later take another instance with the same key. Deletes and open/reply marks run as direct
 * set-based statements, not through tracked entities. Delivery rows link campaigns to visitors,
 * and feed both the "already delivered" lookup and the per-campaign counts.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class CampaignRepository : ICampaignRepository
{
    private readonly SelriToDbContext _db;
    public CampaignRepository(SelriToDbContext db) { _db = db; }

    public async Task<IReadOnlyList<Campaign>> GetAllAsync(CancellationToken ct = default)
        => await _db.Campaigns.AsNoTracking().OrderByDescending(c => c.CreatedAt).ToListAsync(ct);

    public Task<Campaign?> GetAsync(int campaignId, CancellationToken ct = default)
        => _db.Campaigns.AsNoTracking().FirstOrDefaultAsync(c => c.CampaignId == campaignId, ct);

    public async Task<Campaign> SaveAsync(Campaign campaign, CancellationToken ct = default)
    {
        // A zero id marks a campaign that has never been saved, so it is inserted; any other id
        // updates the existing row.
        if (campaign.CampaignId == 0)
        {
            _db.Campaigns.Add(campaign);
        }
        else
        {
            _db.Campaigns.Update(campaign);
        }
        await _db.SaveChangesAsync(ct);
        // Detaching after the save stops the next Update call for this id, made with a different
        // object, from clashing with a copy that is still tracked.
        _db.Entry(campaign).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
        return campaign;
    }

    public async Task DeleteAsync(int campaignId, CancellationToken ct = default)
    {
        // Xoa kem cac ban ghi delivery de giu toan ven.
        await _db.CampaignDeliveries.Where(d => d.CampaignId == campaignId)
            .ExecuteDeleteAsync(ct);
        // Each ExecuteDeleteAsync runs at once as its own statement, so if this one fails the
        // deliveries above stay deleted.
        await _db.Campaigns.Where(c => c.CampaignId == campaignId)
            .ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// The start bound is inclusive and the end bound is exclusive: with StartsAt 10:00 and EndsAt
    /// 12:00, a campaign counts as running at 10:00 but not at 12:00.
    /// </summary>
    public async Task<IReadOnlyList<Campaign>> GetRunningAsync(DateTime nowUtc, CancellationToken ct = default)
        => await _db.Campaigns.AsNoTracking()
            .Where(c => c.Enabled && (c.StartsAt == null || c.StartsAt <= nowUtc) && (c.EndsAt == null || c.EndsAt > nowUtc))
            .OrderBy(c => c.CampaignId)
            .ToListAsync(ct);

    public async Task<IReadOnlyCollection<int>> GetDeliveredAsync(string visitorId, CancellationToken ct = default)
        => await _db.CampaignDeliveries.AsNoTracking().Where(d => d.VisitorId == visitorId)
            .Select(d => d.CampaignId).ToListAsync(ct);

    public async Task<bool> TryAddDeliveryAsync(CampaignDelivery delivery, CancellationToken ct = default)
    {
        // A delivery is unique per campaign and visitor; an existing pair returns false without
        // writing.
        var exists = await _db.CampaignDeliveries.AnyAsync(d =>
            d.CampaignId == delivery.CampaignId && d.VisitorId == delivery.VisitorId, ct);
        if (exists) return false;
        _db.CampaignDeliveries.Add(delivery);
        try
        {
            await _db.SaveChangesAsync(ct);
            _db.Entry(delivery).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            return true;
        }
        catch (DbUpdateException)
        {
            // Every DbUpdateException counts as "already delivered". Clear discards all changes
            // tracked by this context, not only this delivery.
            _db.ChangeTracker.Clear();   // nuot loi dua dong thoi; xoa cac thay doi da theo doi
            return false;
        }
    }

    public async Task<bool> MarkOpenedAsync(int campaignId, string visitorId, DateTime nowUtc, CancellationToken ct = default)
    {
        // ExecuteUpdate ghi thang DB, khong cham cac thay doi dang theo doi khac.
        var n = await _db.CampaignDeliveries
            .Where(d => d.CampaignId == campaignId && d.VisitorId == visitorId && d.OpenedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.OpenedAt, nowUtc), ct);
        // The OpenedAt == null filter records only the first open, so a repeat call changes no
        // rows and returns false.
        return n > 0;
    }

    public async Task<bool> MarkRepliedAsync(int campaignId, string visitorId, DateTime nowUtc, CancellationToken ct = default)
    {
        var n = await _db.CampaignDeliveries
            .Where(d => d.CampaignId == campaignId && d.VisitorId == visitorId && d.RepliedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.RepliedAt, nowUtc), ct);
        return n > 0;
    }

    /// <summary>
    /// Campaigns with no deliveries produce no row.
    /// </summary>
    public async Task<IReadOnlyList<CampaignStats>> GetStatsAsync(CancellationToken ct = default)
    {
        return await _db.CampaignDeliveries.AsNoTracking()
            .GroupBy(d => d.CampaignId)
            .Select(g => new CampaignStats(
                g.Key,
                g.Count(),
                g.Count(d => d.OpenedAt != null),
                g.Count(d => d.RepliedAt != null)))
            .ToListAsync(ct);
    }
}
