/*
 * Stores and reads visitor events through the EF Core context: batched inserts that are detached
 * afterwards, read-only counts and newest-first windows per visitor or per contact, and bulk
 * deletion by age. Contact lookups first collect up to 50 distinct visitor ids from the contact's
 * support sessions, then match events by either contact id or those visitor ids.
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

/// <summary>Acesso a dados da tabela visitor_events.</summary>
public class VisitorEventRepository : IVisitorEventRepository
{
    private readonly SelriToDbContext _db;

    public VisitorEventRepository(SelriToDbContext db) => _db = db;

    public async Task AddAsync(IReadOnlyList<VisitorEvent> events, CancellationToken ct = default)
    {
        // An empty batch returns before touching the context, so no save round trip happens.
        if (events.Count == 0) return;
        _db.VisitorEvents.AddRange(events);
        await _db.SaveChangesAsync(ct);
        _db.ChangeTracker.Clear(); // entidades do caminho de ingestão de beacons não ficam rastreadas (ADR-029)
    }

    public Task<int> CountSinceAsync(string visitorId, DateTime sinceUtc, CancellationToken ct = default) =>
        _db.VisitorEvents.AsNoTracking()
          .CountAsync(e => e.VisitorId == visitorId && e.OccurredAt >= sinceUtc, ct);

    public async Task<IReadOnlyList<VisitorEvent>> GetForVisitorAsync(string visitorId, DateTime sinceUtc, int max, CancellationToken ct = default)
    {
        // Takes the newest max events, with EventId breaking ties on equal timestamps; for max 3
        // over events at times 1, 2, 3 and 4 this yields 4, 3, 2.
        var list = await _db.VisitorEvents.AsNoTracking()
          .Where(e => e.VisitorId == visitorId && e.OccurredAt >= sinceUtc)
          .OrderByDescending(e => e.OccurredAt).ThenByDescending(e => e.EventId)
          .Take(max).ToListAsync(ct);
        // Reversing turns that window into 2, 3, 4, so callers get the most recent events in
        // chronological order.
        list.Reverse(); // mais antigo → mais novo
        return list;
    }

    public async Task<IReadOnlyList<VisitorEvent>> GetForContactAsync(int contactId, DateTime sinceUtc, int max, CancellationToken ct = default)
    {
        // visitorId(s) do contato: via sessões vinculadas (CustomerId é o visitorId enviado pelo widget).
        var visitors = await _db.SupportSessions.AsNoTracking()
            .Where(s => s.ContactId == contactId && s.CustomerId != null)
            .Select(s => s.CustomerId!).Distinct().Take(50).ToListAsync(ct);
        // Unlike GetForVisitorAsync, results stay newest first.
        return await _db.VisitorEvents.AsNoTracking()
            .Where(e => e.OccurredAt >= sinceUtc && (e.ContactId == contactId || visitors.Contains(e.VisitorId)))
            .OrderByDescending(e => e.OccurredAt).ThenByDescending(e => e.EventId)
            .Take(max).ToListAsync(ct);
    }

    /// <summary>
    /// Deletes in a single database statement without loading rows, returning the number of rows
    /// removed.
    /// </summary>
    public Task<int> DeleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default) =>
        _db.VisitorEvents.Where(e => e.OccurredAt < cutoffUtc).ExecuteDeleteAsync(ct);
}
