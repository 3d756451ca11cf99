using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

/// <summary>EF Core implementation of <see cref="IReportRepository"/>.</summary>
public class ReportRepository : IReportRepository
{
    private readonly SelriToDbContext _db;

    public ReportRepository(SelriToDbContext db) => _db = db;

    public async Task<IReadOnlyList<ReportSessionRow>> GetSessionsAsync(
        DateTime fromUtc, DateTime toUtc, int max, CancellationToken ct = default)
    {
        // The window is half-open: BeginTime equal to fromUtc is included, and equal to toUtc is
        // excluded. Newest rows come first, and max below 1 is raised to 1, so at least one row is
        // requested.
        return await _db.SupportSessions.AsNoTracking()
            .Where(s => s.BeginTime >= fromUtc && s.BeginTime < toUtc && s.MergedIntoId == null)
            .OrderByDescending(s => s.BeginTime)
            .Take(Math.Max(1, max))
            .Select(s => new ReportSessionRow(
                s.SessionId, s.BeginTime, s.Status, s.InboxId, s.DepartmentId,
                s.AgentUserId, s.AssigneeId, s.Tags, s.FirstAgentReplyAt, s.ResolvedAt,
                s.FeedbackRating, s.TeamId, s.SiteId))
            .ToListAsync(ct);
    }

    /// <summary>Per-value counts of <c>conversation_attributes</c> rows keyed
    /// <paramref name="key"/>, over sessions that began in the window (skipping
    /// merged-away housekeeping rows) — e.g. the closure reasons resolved
    /// conversations were tagged with.</summary>
    public async Task<IReadOnlyDictionary<string, int>> CountConversationAttributeAsync(
        string key, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // The inner join drops attribute rows whose session is missing. Counts are per row, so a
        // session tagged twice with one value counts twice.
        var rows = await _db.ConversationAttributes.AsNoTracking()
            .Join(_db.SupportSessions.AsNoTracking(),
                  a => a.SessionId, s => s.SessionId,
                  (a, s) => new { a, s })
            .Where(x => x.a.AttrKey == key
                        && x.s.BeginTime >= fromUtc && x.s.BeginTime < toUtc
                        && x.s.MergedIntoId == null)
            .GroupBy(x => x.a.Value)
            .Select(g => new { Value = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Value, x => x.Count, ct);
        return rows;
    }

    /// <summary>Upsert one assistant turn of a visitor conversation (see
    /// <see cref="BotConversation"/>): count it on the conversation awaiting
    /// feedback for <paramref name="visitorId"/> (no handoff observed yet,
    /// last turn within <paramref name="idle"/>), or open a new one. A turn
    /// that escalated marks the conversation as handed off.</summary>
    public async Task RecordBotTurnAsync(
        string visitorId, bool handedOff, string? reason, DateTime nowUtc,
        TimeSpan idle, CancellationToken ct = default)
    {
        var since = nowUtc - idle;
        // Only a conversation that has not been handed off and whose last turn is no older than
        // idle can take the turn. With idle = 30 min and now = 12:00, a turn at 11:31 continues
        // it, while 11:29 starts a new one. If several match, the most recent one wins.
        var open = await _db.BotConversations
            .Where(b => b.VisitorId == visitorId && b.HandedOffAt == null && b.LastTurnAt >= since)
            .OrderByDescending(b => b.LastTurnAt)
            .FirstOrDefaultAsync(ct);
        if (open is null)
        {
            // A new conversation starts with Turns at its default, and the increment below counts
            // this first turn.
            open = new BotConversation { VisitorId = visitorId, StartedAt = nowUtc };
            _db.BotConversations.Add(open);
        }
        open.Turns += 1;
        open.LastTurnAt = nowUtc;
        if (handedOff)
        {
            open.HandedOffAt = nowUtc;
            // Reasons longer than 200 characters are cut to their first 200, so a 250-character
            // reason keeps characters 0–199. A null reason is stored as null.
            open.HandoffReason = reason is { Length: > 200 } r ? r[..200] : reason;
        }

        // A single save writes both the insert and the update.
        await _db.SaveChangesAsync(ct);
        // Detach so the next tracked read in this scope reloads fresh state.
        _db.Entry(open).State = EntityState.Detached;
    }

    /// <summary>Attach the visitor's verdict (<paramref name="kind"/> = "helpful"
    /// / "not_helpful" / "human") to their latest conversation (last turn
    /// within <paramref name="window"/>); "human" also marks it handed off
    /// when it was not already. Returns <c>false</c> when there is no such
    /// conversation or the kind is unknown.</summary>
    public async Task<bool> RecordBotFeedbackAsync(
        string visitorId, string kind, DateTime nowUtc, TimeSpan window,
        CancellationToken ct = default)
    {
        var since = nowUtc - window;
        // Unlike the turn lookup, a handed-off conversation can still get feedback here, because
        // only the window is checked.
        var row = await _db.BotConversations
            .Where(b => b.VisitorId == visitorId && b.LastTurnAt >= since)
            .OrderByDescending(b => b.LastTurnAt)
            .FirstOrDefaultAsync(ct);
        // A missing conversation also returns false without saving anything.
        if (row is null) return false;
        switch (kind)
        {
            case "helpful":
            case "not_helpful":
                // Both verdicts share this branch and overwrite any earlier verdict. The latest
                // answer wins, and FeedbackAt moves with it.
                row.Helpful = kind == "helpful";
                row.FeedbackAt = nowUtc;
                break;
            case "human":
                // An existing handoff time and reason are kept, so asking for a person after an
                // escalation does not overwrite them.
                if (row.HandedOffAt is null)
                {
                    row.HandedOffAt = nowUtc;
                    row.HandoffReason = "Visitor asked for a person";
                }
                break;
            // An unknown kind returns before SaveChangesAsync, so nothing is written.
            default:
                return false;
        }

        await _db.SaveChangesAsync(ct);
        // Detach for the same reason as RecordBotTurnAsync: the request may
        // read this entity back in the same scope.
        _db.Entry(row).State = EntityState.Detached;
        return true;
    }

    public async Task<LiveInboxCounts> GetLiveCountsAsync(
        DateTime resolvedSinceUtc, CancellationToken ct = default)
    {
        // Merged-away sessions are excluded in every count, so a merged conversation is never
        // counted twice.
        var byStatus = await _db.SupportSessions.AsNoTracking()
            .Where(s => s.MergedIntoId == null
                        && (s.Status == "open" || s.Status == "pending" || s.Status == "snoozed"))
            .GroupBy(s => s.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Status, x => x.Count, ct);

        // Snoozed sessions are left out here. They still appear in the per-status counts above.
        var openSet = _db.SupportSessions.AsNoTracking()
            .Where(s => s.MergedIntoId == null && (s.Status == "open" || s.Status == "pending"));

        // Un-taken = empty assignee.
        var unassigned = await openSet.CountAsync(
            s => s.AssigneeId == "", ct);

        // Open conversations whose visitor is waiting on a reply.
        var awaitingCustomer = await openSet.CountAsync(
            s => s.Status == "open" && s.AwaitingReplySince != null, ct);

        // Live per-agent load: open / pending of each assignee or claimant.
        // AssigneeId = the lifecycle owner, which falls back to the original
        // claimant (AgentUserId) while it is unset.
        var rows = await openSet
            .GroupBy(s => s.AssigneeId == null ? s.AgentUserId : s.AssigneeId)
            .Select(g => new { AgentId = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        // Normalise null ids to "" and sum, so the case-insensitive dictionary
        // never sees a duplicate key (SQL null = null would otherwise yield two
        // groups — one keyed null, one keyed "" — which ToDictionary + the
        // OrdinalIgnoreCase comparer treats as the same key and throws on).
        var assigneeLoad = rows
            .GroupBy(x => x.AgentId ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Count), StringComparer.OrdinalIgnoreCase);

        // ResolvedAt must be non-null as well as resolved status, and the bound is inclusive of
        // resolvedSinceUtc.
        var resolvedToday = await _db.SupportSessions.AsNoTracking()
            .CountAsync(s => s.MergedIntoId == null && s.Status == "resolved"
                             && s.ResolvedAt != null && s.ResolvedAt >= resolvedSinceUtc, ct);

        // A status with no rows is missing from the grouped dictionary, so it reads as 0.
        int C(string st) => byStatus.TryGetValue(st, out var v) ? v : 0;
        return new LiveInboxCounts(C("open"), C("pending"), C("snoozed"),
            unassigned, awaitingCustomer, resolvedToday, assigneeLoad);
    }

    /// <summary>SLA breaches detected in the window, for the SLA breach report.</summary>
    public async Task<IReadOnlyList<SlaBreachReportRow>> GetSlaBreachesAsync(
        DateTime fromUtc, DateTime toUtc, int max, CancellationToken ct = default)
    {
        // Breaches detected in the window, newest first, each with its conversation's routing.
        return await (from b in _db.SlaBreaches.AsNoTracking()
                      join s in _db.SupportSessions.AsNoTracking() on b.SessionId equals s.SessionId
                      where b.DetectedAt >= fromUtc && b.DetectedAt < toUtc
                      orderby b.DetectedAt descending
                      select new SlaBreachReportRow
                      {
                          SessionId = b.SessionId,
                          Kind = b.Kind,
                          DueAt = b.DueAt,
                          DetectedAt = b.DetectedAt,
                          PolicyName = b.PolicyName,
                          BeginTime = s.BeginTime,
                          AssigneeId = b.AssigneeId ?? s.AssigneeId,
                          AgentUserId = s.AgentUserId,
                          DepartmentId = s.DepartmentId,
                          InboxId = s.InboxId,
                          ResolvedAt = s.ResolvedAt
                      })
            .Take(Math.Max(1, max))
            .ToListAsync(ct);
    }

    /// <summary>Recorded visitor-bot conversations that began in the window.</summary>
    public async Task<IReadOnlyList<BotConversation>> GetBotConversationsAsync(
        DateTime fromUtc, DateTime toUtc, int max, CancellationToken ct = default)
    {
        // This window is on StartedAt, not on the last turn, so a conversation begun before
        // fromUtc is left out even if it was active inside the window.
        return await _db.BotConversations.AsNoTracking()
            .Where(b => b.StartedAt >= fromUtc && b.StartedAt < toUtc)
            .OrderByDescending(b => b.StartedAt)
            .Take(Math.Max(1, max))
            .ToListAsync(ct);
    }
}
