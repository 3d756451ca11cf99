using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public sealed class ConversationRetentionRepository : IConversationRetentionRepository
{
    private readonly SelriToDbContext _db;
    public ConversationRetentionRepository(SelriToDbContext db) { _db = db; }

    // Only genuinely finished conversations age out. Sessions are touched
    // constantly — every agent reply and customer message bumps ActiveTime —
    // so an unresolved one falls past any cutoff while staff are still working
    // it. Purging live work is the failure mode this guard exists to prevent.
    private IQueryable<SupportSession> Expired(DateTime cutoffUtc) =>
        _db.SupportSessions.AsNoTracking()
            .Where(s =>
                (s.Status == null || s.Status == "" || s.Status == "resolved") &&
                s.BeginTime < cutoffUtc &&
                s.ActiveTime < cutoffUtc &&
                // ResolvedAt is the clock a customer escalation restarts: a
                // conversation resolved long ago but escalated back yesterday
                // still has a fresh ResolvedAt, so it never looks "expired".
                // A NULL ResolvedAt stays eligible — some resolve paths write
                // Status=resolved without that column, and gating on it there
                // would amnesty every such conversation forever.
                (s.ResolvedAt == null || s.ResolvedAt < cutoffUtc));

    /// <summary>
    /// This stays a query rather than a list, so the filters that use it become a subquery run in
    /// the database.
    /// </summary>
    private IQueryable<int> HeldIds =>
        _db.ConversationLegalHolds.AsNoTracking().Select(h => h.SessionId);

    public Task<int> CountExpiredAsync(DateTime cutoffUtc, CancellationToken ct = default)
        => Expired(cutoffUtc).Where(s => !HeldIds.Contains(s.SessionId)).CountAsync(ct);

    public Task<int> CountHeldExpiredAsync(DateTime cutoffUtc, CancellationToken ct = default)
        => Expired(cutoffUtc).Where(s => HeldIds.Contains(s.SessionId)).CountAsync(ct);

    public async Task<IReadOnlyList<int>> FindExpiredAsync(DateTime cutoffUtc, int max, CancellationToken ct = default)
        => await Expired(cutoffUtc)
            .Where(s => !HeldIds.Contains(s.SessionId))
            .OrderBy(s => s.SessionId)
            .Select(s => s.SessionId)
            .Take(Math.Max(1, max))
            .ToListAsync(ct);

    public async Task<IReadOnlyList<string>> GetMessageContentAsync(
        IReadOnlyCollection<int> sessionIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed and an empty set returns early, with no query sent.
        var ids = sessionIds.Distinct().ToList();
        if (ids.Count == 0) return Array.Empty<string>();
        var rows = await _db.SupportMessages.AsNoTracking()
            .Where(m => ids.Contains(m.SessionId))
            .Select(m => new { m.Text, m.Html })
            .ToListAsync(ct);
        // Text and Html are flattened into one list, with empty or null values left out, so a
        // message can add zero, one or two strings.
        return rows.SelectMany(r => new[] { r.Text, r.Html })
                   .Where(t => !string.IsNullOrEmpty(t)).ToList()!;
    }

    public Task<bool> ConversationExistsAsync(int sessionId, CancellationToken ct = default)
        => _db.SupportSessions.AsNoTracking().AnyAsync(s => s.SessionId == sessionId, ct);

    public async Task<IReadOnlyList<ConversationLegalHold>> GetHoldsAsync(CancellationToken ct = default)
        => await _db.ConversationLegalHolds.AsNoTracking()
            .OrderByDescending(h => h.HeldAt).ToListAsync(ct);

    public async Task SetHoldAsync(int sessionId, string heldBy, string? reason, CancellationToken ct = default)
    {
        // An existing hold keeps its original HeldBy and HeldAt; only the reason is replaced, and
        // a blank reason clears it.
        var hold = await _db.ConversationLegalHolds.FirstOrDefaultAsync(h => h.SessionId == sessionId, ct);
        if (hold is null)
        {
            _db.ConversationLegalHolds.Add(new ConversationLegalHold
            {
                SessionId = sessionId,
                HeldBy = Clamp(heldBy, 50) ?? string.Empty,
                Reason = Clamp(reason, 200),
                HeldAt = DateTime.UtcNow,
            });
        }
        else hold.Reason = Clamp(reason, 200);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<bool> ReleaseHoldAsync(int sessionId, CancellationToken ct = default)
        => await _db.ConversationLegalHolds.Where(h => h.SessionId == sessionId)
                    .ExecuteDeleteAsync(ct) > 0;

    private static string? Clamp(string? value, int max)
    {
        // Blank or whitespace input becomes null. Otherwise the value is trimmed and cut to max
        // characters, so a 60-character name with max 50 keeps its first 50.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var t = value.Trim();
        return t.Length <= max ? t : t[..max];
    }
}
