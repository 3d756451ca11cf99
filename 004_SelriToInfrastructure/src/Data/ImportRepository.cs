/*
 * Stores import jobs, their per-item errors, and the mapping rows that link an external record
 * (source key, kind, external id) to a local entity, all through one EF Core context. Writes save
 * and then detach or clear what they added, so the shared context carries no leftover tracked
 * entities into the next call. Each create method first looks for an existing mapping. It then
 * saves the local entity to get its key and adds the mapping with that key, inside a transaction
 * when the provider is relational. A failed save becomes false or null instead of an exception
 * when a re-query shows the mapping now exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class ImportRepository : IImportRepository
{
    /// <summary>
    /// One context serves every method; ChangeTracker.Clear in the create paths drops all tracked
    /// entities, not just the ones that call added.
    /// </summary>
    private readonly SelriToDbContext _db;
    public ImportRepository(SelriToDbContext db) { _db = db; }

    public async Task<ImportJob> CreateJobAsync(ImportJob job, CancellationToken ct = default)
    {
        _db.ImportJobs.Add(job);
        // SaveChanges fills the generated ImportJobId into the same job instance that is returned.
        await _db.SaveChangesAsync(ct);
        _db.Entry(job).State = EntityState.Detached; // return a detached, correctly-typed entity
        return job;
    }

    public Task<ImportJob?> GetJobAsync(int jobId, CancellationToken ct = default) =>
        _db.ImportJobs.AsNoTracking().FirstOrDefaultAsync(j => j.ImportJobId == jobId, ct);

    /// <summary>
    /// Newest first by id; max is clamped to 1..200, so max 0 returns one job and max 1000 returns
    /// 200.
    /// </summary>
    public async Task<IReadOnlyList<ImportJob>> ListJobsAsync(int max, CancellationToken ct = default) =>
        await _db.ImportJobs.AsNoTracking().OrderByDescending(j => j.ImportJobId).Take(Math.Clamp(max, 1, 200)).ToListAsync(ct);

    public async Task SaveJobAsync(ImportJob job, CancellationToken ct = default)
    {
        // Update marks every property modified, so the whole row is written from the caller's
        // copy, with UpdatedAt stamped in UTC.
        job.UpdatedAt = DateTime.UtcNow;
        _db.ImportJobs.Update(job);
        await _db.SaveChangesAsync(ct);
        // detach so the caller's reference stays reusable — matches the add methods above
        _db.Entry(job).State = EntityState.Detached;
    }

    /// <summary>
    /// Only the "queued" and "running" statuses count as active, returned oldest id first.
    /// </summary>
    public async Task<IReadOnlyList<ImportJob>> GetActiveJobsAsync(CancellationToken ct = default) =>
        await _db.ImportJobs.AsNoTracking()
            .Where(j => j.Status == "queued" || j.Status == "running")
            .OrderBy(j => j.ImportJobId).ToListAsync(ct);

    public async Task DeleteJobAsync(int jobId, CancellationToken ct = default)
    {
        // remove the job's errors first, then the job itself
        await _db.ImportItemErrors.Where(e => e.ImportJobId == jobId).ExecuteDeleteAsync(ct);
        // ExecuteDeleteAsync runs straight against the database without SaveChanges or the change
        // tracker; an unknown id deletes nothing and does not fail.
        await _db.ImportJobs.Where(j => j.ImportJobId == jobId).ExecuteDeleteAsync(ct);
    }

    public async Task<int> PurgeStaleAsync(DateTime cutoffUtc, CancellationToken ct = default)
    {
        var total = 0;
        // Deletes are repeated until a pass removes zero rows, summing the counts; e.g. 1200 then
        // 0 returns 1200.
        while (true)
        {
            var n = await _db.ImportedRecords.Where(r => r.ImportedAt < cutoffUtc).ExecuteDeleteAsync(ct);
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    public async Task<bool> AddErrorAsync(ImportItemError error, int cap, CancellationToken ct = default)
    {
        // Count and insert are separate round trips; with cap 100 and 100 stored errors the call
        // returns false and adds nothing, and a cap of 0 or less rejects every error.
        var count = await _db.ImportItemErrors.CountAsync(e => e.ImportJobId == error.ImportJobId, ct);
        if (count >= cap) return false;
        _db.ImportItemErrors.Add(error);
        await _db.SaveChangesAsync(ct);
        // return a detached entity, so callers never see an entity stuck in the Added state
        _db.Entry(error).State = EntityState.Detached;
        return true;
    }

    /// <summary>
    /// Ascending id gives insertion order; max is clamped to 1..5000.
    /// </summary>
    public async Task<IReadOnlyList<ImportItemError>> GetErrorsAsync(int jobId, int max, CancellationToken ct = default) =>
        await _db.ImportItemErrors.AsNoTracking().Where(e => e.ImportJobId == jobId).OrderBy(e => e.ImportItemErrorId)
            .Take(Math.Clamp(max, 1, 5000)).ToListAsync(ct);

    public async Task<ImportMapping?> GetMappingAsync(string sourceKey, string kind, string externalId, CancellationToken ct = default)
    {
        // AsNoTracking: the caller only needs the two ids.
        var row = await _db.ImportedRecords.AsNoTracking()
            .Where(r => r.SourceKey == sourceKey && r.Kind == kind && r.ExternalId == externalId)
            .Select(r => new { r.LocalId, r.ImportJobId })          // projection — only the two ids
            .FirstOrDefaultAsync(ct);
        return row is null ? null : new ImportMapping(row.LocalId, row.ImportJobId);
    }

    public async Task<IReadOnlyDictionary<string, ImportMapping>> GetMappingsAsync(
        string sourceKey, string kind, IReadOnlyCollection<string> externalIds, CancellationToken ct = default)
    {
        // Ordinal keys mean ids differing only in case are separate entries; external ids with no
        // row are simply absent from the result.
        var found = new Dictionary<string, ImportMapping>(StringComparer.Ordinal);
        // chunk the IN-list to keep the parameter count per query bounded
        foreach (var chunk in externalIds.Distinct().Chunk(500))
        {
            var rows = await _db.ImportedRecords.AsNoTracking()
                .Where(r => r.SourceKey == sourceKey && r.Kind == kind && chunk.Contains(r.ExternalId))
                .Select(r => new { r.ExternalId, r.LocalId, r.ImportJobId })
                .ToListAsync(ct);
            foreach (var r in rows)
                found[r.ExternalId] = new ImportMapping(r.LocalId, r.ImportJobId);
        }
        return found;
    }

    public async Task<bool> TryAddMappingAsync(ImportedRecord record, CancellationToken ct = default)
    {
        // An existing mapping short-circuits to false without touching the database further.
        if (await GetMappingAsync(record.SourceKey, record.Kind, record.ExternalId, ct) is not null) return false;
        // on a unique-constraint race a concurrent worker won with the same (source,kind,ext) key.
        _db.ImportedRecords.Add(record);
        try { await _db.SaveChangesAsync(ct); return true; }
        catch (DbUpdateException)
        {
            // A failed save returns false only if the re-query now finds the mapping; otherwise
            // the original exception is rethrown.
            if (await MappedMeanwhileAsync(record)) return false;
            throw;
        }
        finally { _db.ChangeTracker.Clear(); }    // drop any doomed entity
    }

    /// <summary>
    /// Matches on kind and local id only, across every source key.
    /// </summary>
    public Task<bool> IsImportedSessionAsync(int sessionId, CancellationToken ct = default) =>
        _db.ImportedRecords.AsNoTracking().AnyAsync(r => r.Kind == "conversation" && r.LocalId == sessionId, ct);

    /// <summary>SelriTo-owned entity + its mapping row, committed atomically. The local PK is
    /// unknown until SaveChanges, so the mapping row is written as a fixup. Returns false if a
    /// concurrent worker already mapped the same (source, kind, external id); true once both rows land.</summary>
    private async Task<bool> InsertWithMappingAsync(Action add, Func<int> localId, ImportedRecord mapping, CancellationToken ct)
    {
        if (await GetMappingAsync(mapping.SourceKey, mapping.Kind, mapping.ExternalId, ct) is not null) return false;
        // Non-relational providers get no transaction (tx is null); disposing an uncommitted
        // transaction rolls back the entity insert if the mapping save fails.
        await using var tx = _db.Database.IsRelational() ? await _db.Database.BeginTransactionAsync(ct) : null;
        try
        {
            add();
            await _db.SaveChangesAsync(ct);
            // localId is read only after the first save has filled in the key, e.g. a contact
            // saved with ContactId 42 gets a mapping with LocalId 42.
            mapping.LocalId = localId();
            _db.ImportedRecords.Add(mapping);
            await _db.SaveChangesAsync(ct);
            if (tx is not null) await tx.CommitAsync(ct);
            return true;
        }
        catch (DbUpdateException)
        {
            if (await MappedMeanwhileAsync(mapping)) return false;
            throw;
        }
        finally { _db.ChangeTracker.Clear(); }
    }

    private async Task<bool> MappedMeanwhileAsync(ImportedRecord mapping)
    {
        // a unique-index loser — a concurrent worker mapped the same external id first
        _db.ChangeTracker.Clear();
        try
        {
            // No cancellation token is passed, and any exception from the lookup yields false so
            // the caller rethrows its original error.
            return await GetMappingAsync(mapping.SourceKey, mapping.Kind, mapping.ExternalId) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the same instance passed in, with its key filled and detached by the Clear, or null
    /// when the mapping already exists.
    /// </summary>
    public async Task<Contact?> CreateContactAsync(Contact contact, ImportedRecord mapping, CancellationToken ct = default)
        => await InsertWithMappingAsync(() => _db.Contacts.Add(contact), () => contact.ContactId, mapping, ct) ? contact : null;

    public async Task<ConversationLabel?> CreateLabelAsync(ConversationLabel label, ImportedRecord mapping, CancellationToken ct = default)
        => await InsertWithMappingAsync(() => _db.ConversationLabels.Add(label), () => label.LabelId, mapping, ct) ? label : null;

    public async Task<CannedResponse?> CreateCannedResponseAsync(CannedResponse canned, ImportedRecord mapping, CancellationToken ct = default)
        => await InsertWithMappingAsync(() => _db.CannedResponses.Add(canned), () => canned.CannedResponseId, mapping, ct) ? canned : null;

    public async Task<SupportSession?> CreateConversationAsync(
        SupportSession session, IReadOnlyList<SupportMessage> messages, IReadOnlyList<ConversationNote> notes,
        ImportedRecord mapping, CancellationToken ct = default)
    {
        if (await GetMappingAsync(mapping.SourceKey, mapping.Kind, mapping.ExternalId, ct) is not null) return null;
        await using var tx = _db.Database.IsRelational() ? await _db.Database.BeginTransactionAsync(ct) : null;
        try
        {
            _db.SupportSessions.Add(session);
            await _db.SaveChangesAsync(ct);                                  // assigns SessionId
            // Children receive the SessionId generated by the first save; messages, notes and the
            // mapping then go in one second SaveChanges, and empty lists save just the mapping.
            foreach (var m in messages) m.SessionId = session.SessionId;
            foreach (var n in notes)    n.SessionId = session.SessionId;
            _db.SupportMessages.AddRange(messages);
            _db.ConversationNotes.AddRange(notes);
            mapping.LocalId = session.SessionId;
            _db.ImportedRecords.Add(mapping);
            await _db.SaveChangesAsync(ct);
            if (tx is not null) await tx.CommitAsync(ct);
            return session;
        }
        catch (DbUpdateException)
        {
            // A mapping found after the failure means another writer won, so null is returned; any
            // other failure is rethrown after the transaction rolls back on dispose.
            if (await MappedMeanwhileAsync(mapping)) return null;
            throw;
        }
        finally { _db.ChangeTracker.Clear(); }
    }
}
