/*
 * Stores each agent's report email schedule and keeps a ledger of report sends per agent and
 * period, so that each period is sent once. A sender first calls TryClaimAsync to insert a claim
 * row. After a successful send it calls MarkSentAsync. After a failed send it calls ReleaseAsync
 * so that a later attempt can claim the period again. LastSentAsync reads the newest send time for
 * each agent, and PruneAsync removes old ledger rows. The bulk deletes and updates run at once
 * against the database, and the write paths clear the shared context's change tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

/// <summary>EF Core implementation of <see cref="IReportEmailRepository"/>.</summary>
public sealed class ReportEmailRepository : IReportEmailRepository {
    /// <summary>
    /// One context serves every method, so SaveAsync and TryClaimAsync clear its change tracker to
    /// keep entities from carrying over into later calls.
    /// </summary>
    private readonly SelriToDbContext _db;

    public ReportEmailRepository(SelriToDbContext db) {
        _db = db;
    }

    /// <summary>
    /// Returns a read-only snapshot ordered by agent id; it is empty when no subscriptions exist.
    /// </summary>
    public async Task<IReadOnlyList<ReportEmailSubscription>> ListAsync(CancellationToken ct = default) {
        return await _db.ReportEmailSubscriptions
            .AsNoTracking()
            .OrderBy(s => s.AgentUserId)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns null when the agent has no subscription.
    /// </summary>
    public Task<ReportEmailSubscription?> GetAsync(string agentUserId, CancellationToken ct = default) {
        return _db.ReportEmailSubscriptions.AsNoTracking().FirstOrDefaultAsync(s => s.AgentUserId == agentUserId, ct);
    }

    /// <summary>
    /// Upsert keyed by AgentUserId: with no match the passed object itself is added, otherwise only
    /// the schedule and audit fields are copied onto the tracked row.
    /// </summary>
    public async Task SaveAsync(ReportEmailSubscription subscription, CancellationToken ct = default) {
        try {
            var entity = await _db.ReportEmailSubscriptions.FirstOrDefaultAsync(s => s.AgentUserId == subscription.AgentUserId, ct);
            if (entity == null) {
                _db.ReportEmailSubscriptions.Add(subscription);
            }
            else {
                entity.Frequency = subscription.Frequency;
                entity.SendHour = subscription.SendHour;
                entity.Weekday = subscription.Weekday;
                entity.UpdatedBy = subscription.UpdatedBy;
                entity.UpdatedAt = subscription.UpdatedAt;
            }
            await _db.SaveChangesAsync(ct);
        }
        finally {
            // Clearing also runs on failure, so a rejected entity does not stay tracked and get
            // saved again by a later SaveChangesAsync on the same context.
            _db.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Executes immediately without SaveChangesAsync; an unknown agent deletes nothing.
    /// </summary>
    public Task DeleteAsync(string agentUserId, CancellationToken ct = default) {
        return _db.ReportEmailSubscriptions.Where(s => s.AgentUserId == agentUserId).ExecuteDeleteAsync(ct);
    }

    public async Task<bool> TryClaimAsync(string agentUserId, string periodKey, DateTime nowUtc, CancellationToken ct = default) {
        // Fast pre-check — avoids a constraint-violation round trip in the common
        // "already claimed" case.
        var exists = await _db.ReportEmailSends.AsNoTracking()
            .AnyAsync(s => s.AgentUserId == agentUserId && s.PeriodKey == periodKey, ct);
        if (exists) return false;

        try {
            _db.ReportEmailSends.Add(new ReportEmailSend {
                AgentUserId = agentUserId,
                PeriodKey = periodKey,
                ClaimedAt = nowUtc,
            });
            // A failed insert here is treated as a lost race and reported as false rather than
            // thrown.
            await _db.SaveChangesAsync(ct);
            return true;
        }
        catch (DbUpdateException) {
            // A concurrent agent (another scheduler tick) claimed it first.
            return false;
        }
        finally {
            _db.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Only unsent claims are deleted. Releasing after a failed send frees the period for the next
    /// claim, while releasing after MarkSentAsync leaves the row in place.
    /// </summary>
    public Task ReleaseAsync(string agentUserId, string periodKey, CancellationToken ct = default) {
        return _db.ReportEmailSends
            .Where(s => s.AgentUserId == agentUserId && s.PeriodKey == periodKey && s.SentAt == null)
            .ExecuteDeleteAsync(ct);
    }

    /// <summary>Turns a claim into a sent row, so Release no longer frees it.</summary>
    public Task MarkSentAsync(string agentUserId, string periodKey, DateTime nowUtc, CancellationToken ct = default) {
        // Sets SentAt whether or not it was already set, so a repeat call moves the time forward;
        // with no claim row nothing changes.
        return _db.ReportEmailSends
            .Where(s => s.AgentUserId == agentUserId && s.PeriodKey == periodKey)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.SentAt, nowUtc), ct);
    }

    /// <summary>
    /// The grouping and maximum run in the database, which returns one row per stored agent id.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, DateTime>> LastSentAsync(CancellationToken ct = default) {
        var rows = await _db.ReportEmailSends
            .AsNoTracking()
            .Where(s => s.SentAt != null)
            .GroupBy(s => s.AgentUserId)
            .Select(g => new { g.Key, At = g.Max(s => s.SentAt) })
            .ToListAsync(ct);
        // Keys compare case-insensitively, so "Agent1" and "agent1" collapse into one key; if both
        // appear, the later send time is kept.
        return rows.Where(r => r.At.HasValue)
                   .GroupBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                   .ToDictionary(g => g.Key, g => g.Max(r => r.At!.Value), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Filters on ClaimedAt, so sent and unsent rows older than the cutoff both go, and a pruned
    /// period can be claimed again.
    /// </summary>
    public Task PruneAsync(DateTime beforeUtc, CancellationToken ct = default) {
        return _db.ReportEmailSends.Where(s => s.ClaimedAt < beforeUtc).ExecuteDeleteAsync(ct);
    }
}
