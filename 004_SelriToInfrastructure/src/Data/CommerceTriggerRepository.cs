using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class CommerceTriggerRepository : ICommerceTriggerRepository
{
    private readonly SelriToDbContext _db;

    public CommerceTriggerRepository(SelriToDbContext db) { _db = db; }

    /// <summary>
    /// Ordering by id keeps the list stable between calls.
    /// </summary>
    public async Task<IReadOnlyList<CommerceTrigger>> GetAllAsync(CancellationToken ct = default) =>
        await _db.CommerceTriggers.AsNoTracking().OrderBy(t => t.TriggerId).ToListAsync(ct);

    public Task<CommerceTrigger?> GetAsync(int triggerId, CancellationToken ct = default) =>
        _db.CommerceTriggers.AsNoTracking().FirstOrDefaultAsync(t => t.TriggerId == triggerId, ct);

    public async Task<IReadOnlyList<CommerceTrigger>> GetEnabledAsync(CancellationToken ct = default) =>
        await _db.CommerceTriggers.AsNoTracking().Where(t => t.Enabled).OrderBy(t => t.TriggerId).ToListAsync(ct);

    public async Task<CommerceTrigger> SaveAsync(CommerceTrigger trigger, CancellationToken ct = default)
    {
        // An id of 0 marks a new trigger, and the database assigns its id on save.
        if (trigger.TriggerId == 0)
            _db.CommerceTriggers.Add(trigger);
        else
            _db.CommerceTriggers.Update(trigger);
        await _db.SaveChangesAsync(ct);
        // Detaching lets the caller pass the same instance to SaveAsync again without a clash with
        // a tracked copy.
        _db.Entry(trigger).State = EntityState.Detached;
        return trigger;
    }

    public async Task DeleteAsync(int triggerId, CancellationToken ct = default)
    {
        // Offers and codes are removed before the trigger so that no row is left pointing at a
        // removed trigger.
        await _db.CommerceOffers.Where(o => o.TriggerId == triggerId).ExecuteDeleteAsync(ct);
        await _db.CommerceDiscountCodes.Where(c => c.TriggerId == triggerId).ExecuteDeleteAsync(ct);
        await _db.CommerceTriggers.Where(t => t.TriggerId == triggerId).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Last-shown time per trigger for one visitor. Only triggers that have actually been shown to them appear in the
    /// map — that's all the eligibility filters need.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, DateTime>> GetLastShownAsync(string visitorId, CancellationToken ct = default) =>
        await _db.CommerceOffers.AsNoTracking().Where(o => o.VisitorId == visitorId)
            .ToDictionaryAsync(o => o.TriggerId, o => o.LastShownAt, ct);

    /// <summary>
    /// Atomic check-and-increment against the unique (TriggerId, VisitorId) index, so concurrent tiles for the same visitor can't
    /// all slip past a cap. The four conditions mirror the service's per-trigger gates (eligible / once-per-visitor /
    /// only-not-shown-since / cap-not-reached); any that's false re-reads the offer to tell them apart.
    /// </summary>
    public async Task<bool> TryRecordOfferAsync(int triggerId, string visitorId, bool oncePerVisitor, DateTime notShownSinceUtc, DateTime nowUtc, CancellationToken ct = default)
    {
        // ShownCount restarts at 1 when the last showing is more than a day old, so the cap
        // applies to a rolling day. For example, a visitor last shown 30 hours ago gets a count of
        // 1. The flags go in as 0 or 1 so SQL can switch each gate off. DateTime.MinValue turns
        // off the not-shown-since gate, and MaxTotalCount 0 means no cap.
        var affected = !_db.Database.IsSqlServer()
            ? await _db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE "CommerceOffer" SET
                "ShownCount" = CASE WHEN "LastShownAt" > {nowUtc.AddDays(-1)} THEN "ShownCount" + 1 ELSE 1 END,
                "LastShownAt" = {nowUtc}
            WHERE "TriggerId" = {triggerId} AND "VisitorId" = {visitorId}
              AND NOT ({oncePerVisitor} AND "OpenedAt" IS NOT NULL)
              AND NOT ({notShownSinceUtc != DateTime.MinValue} AND "LastShownAt" >= {notShownSinceUtc})
              AND EXISTS (SELECT 1 FROM "CommerceTrigger" t WHERE t."TriggerId" = {triggerId} AND t."Enabled"
                  AND (t."MaxTotalCount" = 0 OR "CommerceOffer"."ShownCount" < t."MaxTotalCount"))
            """, ct)
            : await _db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE CommerceOffers SET
                ShownCount = CASE WHEN LastShownAt > {nowUtc.AddDays(-1)} THEN ShownCount + 1 ELSE 1 END,
                LastShownAt = {nowUtc}
            WHERE TriggerId = {triggerId} AND VisitorId = {visitorId}
              AND NOT ({(oncePerVisitor ? 1 : 0)} = 1 AND OpenedAt IS NOT NULL)
              AND NOT ({(notShownSinceUtc == DateTime.MinValue ? 0 : 1)} = 1 AND LastShownAt >= {notShownSinceUtc})
              AND ((SELECT MaxTotalCount FROM CommerceTriggers WHERE TriggerId = {triggerId}) = 0
                  OR ShownCount < (SELECT MaxTotalCount FROM CommerceTriggers WHERE TriggerId = {triggerId}))
              AND (SELECT Enabled FROM CommerceTriggers WHERE TriggerId = {triggerId}) = 1
            """, ct);
        // A positive count means the row existed and every gate passed.
        if (affected > 0) return true;

        // Did not record — either this is the first offer for the visitor (no row yet), or a gate closed. First offer = no row at all.
        var any = await _db.CommerceOffers.AsNoTracking().AnyAsync(o => o.TriggerId == triggerId && o.VisitorId == visitorId, ct);
        if (!any)
        {
            _db.CommerceOffers.Add(new CommerceOffer
            {
                TriggerId = triggerId, VisitorId = visitorId, ShownCount = 1, FirstShownAt = nowUtc, LastShownAt = nowUtc,
            });
            // A DbUpdateException here means another request inserted the row first, so this call
            // reports false. The tracker is cleared on both paths so the added offer does not stay
            // attached to this context.
            try { await _db.SaveChangesAsync(ct); _db.ChangeTracker.Clear(); return true; }
            catch (DbUpdateException) { _db.ChangeTracker.Clear(); return false; } // lost a race to insert
        }
        return false;
    }

    /// <summary>The visitor opened the offer. Only the first open is kept; an offer never shown is ignored.</summary>
    public Task MarkOpenedAsync(int triggerId, string visitorId, DateTime now, CancellationToken ct = default) =>
        _db.CommerceOffers.Where(o => o.TriggerId == triggerId && o.VisitorId == visitorId && o.OpenedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.OpenedAt, now), ct);

    // --- discount codes ---------------------------------------------------

    /// <summary>
    /// Add codes to stock. Already-existing codes are skipped (the unique index would reject them anyway, and re-importing
    /// a file shouldn't require the caller to filter), so this is also safe to re-run.
    /// </summary>
    public async Task<int> AddCodesAsync(int triggerId, IEnumerable<string> codes, CancellationToken ct = default)
    {
        // Distinct is case-sensitive but the existing set is not. An import of "abc" and "ABC"
        // therefore adds only the first.
        var wanted = codes.Distinct(StringComparer.Ordinal).ToList();
        if (wanted.Count == 0) return 0;

        // New codes are added to this set as they are queued, so it also skips repeats within the
        // import.
        var existing = (await _db.CommerceDiscountCodes.AsNoTracking()
            .Where(c => c.TriggerId == triggerId).Select(c => c.Code).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var added = 0;
        foreach (var code in wanted)
        {
            if (!existing.Add(code)) continue; // already there
            _db.CommerceDiscountCodes.Add(new CommerceDiscountCode { TriggerId = triggerId, Code = code });
            added++;
        }
        // If the import brings the same code twice, only the first wins — we can't save two rows with the same code+trigger.
        await _db.SaveChangesAsync(ct);
        _db.ChangeTracker.Clear();
        return added;
    }

    /// <summary>Delete the codes no visitor has received — the trigger's stock can never be exhausted if you can take codes back.</summary>
    public Task<int> DeleteUnissuedCodesAsync(int triggerId, CancellationToken ct = default) =>
        _db.CommerceDiscountCodes.Where(c => c.TriggerId == triggerId && c.VisitorId == null).ExecuteDeleteAsync(ct);

    public Task<int> CountCodesAsync(int triggerId, CancellationToken ct = default) =>
        _db.CommerceDiscountCodes.CountAsync(c => c.TriggerId == triggerId, ct);

    // --- reporting --------------------------------------------------------

    /// <summary>
    /// Per-trigger totals for the reporting page. Two small grouped queries rather than joining, because the two shaped-offer tables
    /// have no navigation between them and go for different things (impressions vs codes).
    /// </summary>
    public async Task<IReadOnlyList<CommerceTriggerStats>> GetStatsAsync(CancellationToken ct = default)
    {
        var offers = await _db.CommerceOffers.AsNoTracking().GroupBy(o => o.TriggerId)
            .Select(g => new { TriggerId = g.Key, Shown = g.Sum(o => o.ShownCount), Opened = g.Count(o => o.OpenedAt != null) })
            .ToListAsync(ct);

        var codes = await _db.CommerceDiscountCodes.AsNoTracking().GroupBy(c => c.TriggerId)
            .Select(g => new { TriggerId = g.Key, Total = g.Count(), Issued = g.Count(c => c.VisitorId != null) })
            .ToListAsync(ct);

        // The ids are the union of both groupings. A trigger with offers but no codes reports zero
        // code totals, and the reverse also holds.
        return offers.Select(o => o.TriggerId).Concat(codes.Select(c => c.TriggerId)).Distinct()
            .Select(id =>
            {
                var o = offers.FirstOrDefault(x => x.TriggerId == id);
                var c = codes.FirstOrDefault(x => x.TriggerId == id);
                return new CommerceTriggerStats(id, o?.Shown ?? 0, o?.Opened ?? 0, c?.Total ?? 0, c?.Issued ?? 0);
            })
            .ToList();
    }

    /// <summary>
    /// Atomically issue an unused code to a visitor. Claims a row by setting VisitorId to a marker of this call's own (to satisfy the unique
    /// index), reads it back, then fills in the real VisitorId. Returns null if the stock is empty.
    /// </summary>
    public async Task<string?> IssueCodeAsync(int triggerId, string visitorId, DateTime nowUtc, CancellationToken ct = default)
    {
        // A marker per call: with one shared marker, two concurrent claims both match the read-back below.
        var reservation = "~" + Guid.NewGuid().ToString("N");
        // TOP (1) claims one unclaimed row in a single statement, so two concurrent callers can
        // never receive the same code.
        var affected = !_db.Database.IsSqlServer()
            ? await _db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE "CommerceDiscountCode" SET "VisitorId" = {reservation}, "IssuedAt" = {nowUtc}
            WHERE "CodeId" = (SELECT "CodeId" FROM "CommerceDiscountCode"
                WHERE "TriggerId" = {triggerId} AND "VisitorId" IS NULL
                ORDER BY "CodeId" LIMIT 1 FOR UPDATE SKIP LOCKED)
            """, ct)
            : await _db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE TOP (1) CommerceDiscountCodes SET VisitorId = {reservation}, IssuedAt = {nowUtc}
            WHERE TriggerId = {triggerId} AND VisitorId IS NULL
            """, ct);
        // Zero rows means no code for this trigger still has a null VisitorId.
        if (affected == 0) return null;

        // The claimed row is found again by its marker value. SingleAsync throws if more than one
        // row carries that marker.
        var row = await _db.CommerceDiscountCodes
            .SingleAsync(c => c.TriggerId == triggerId && c.VisitorId == reservation, ct);
        var code = row.Code;
        // The marker is overwritten with the real visitor, so the row no longer matches the claim
        // lookup.
        await _db.CommerceDiscountCodes.Where(c => c.TriggerId == triggerId && c.Code == code)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.VisitorId, visitorId), ct);
        return code;
    }
}
