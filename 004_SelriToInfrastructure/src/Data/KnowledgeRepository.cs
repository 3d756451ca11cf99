using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

/// <summary>EF Core implementation of IKnowledgeRepository.</summary>
public class KnowledgeRepository : IKnowledgeRepository
{
    private readonly SelriToDbContext _db;
    public KnowledgeRepository(SelriToDbContext db)
    {
        _db = db;
    }

    // ---------------- Sources ----------------

    public async Task<IReadOnlyList<KnowledgeSource>> ListSourcesAsync(CancellationToken ct = default)
        => await _db.KnowledgeSources.AsNoTracking().OrderBy(s => s.Name).ThenBy(s => s.KnowledgeSourceId).ToListAsync(ct);

    public Task<KnowledgeSource?> GetSourceAsync(int id, CancellationToken ct = default)
        => _db.KnowledgeSources.AsNoTracking().FirstOrDefaultAsync(s => s.KnowledgeSourceId == id, ct);

    public async Task<KnowledgeSource> AddSourceAsync(KnowledgeSource source, CancellationToken ct = default)
    {
        _db.KnowledgeSources.Add(source);
        await _db.SaveChangesAsync(ct);
        // Entities are detached after saving so later Update calls with a fresh instance of the
        // same key do not clash with a tracked copy.
        _db.Entry(source).State = EntityState.Detached;
        return source;
    }

    public async Task UpdateSourceAsync(KnowledgeSource source, CancellationToken ct = default)
    {
        // The timestamp is set before Update so it is part of the same save.
        source.UpdatedAt = DateTime.UtcNow;
        // Update marks every property modified, so the passed object must carry all current
        // values, not just the changed ones.
        _db.KnowledgeSources.Update(source);
        await _db.SaveChangesAsync(ct);
        _db.Entry(source).State = EntityState.Detached;
    }

    /// <summary>Deletes the source plus its chunks; the chunks go first.</summary>
    public async Task DeleteSourceAsync(int id, CancellationToken ct = default)
    {
        // Chunks are removed first so no chunk is left pointing at a deleted source; the two
        // deletes run outside a transaction, so a failure between them leaves the source with no
        // chunks.
        await _db.KnowledgeChunks.Where(c => c.KnowledgeSourceId == id).ExecuteDeleteAsync(ct);
        await _db.KnowledgeSources.Where(s => s.KnowledgeSourceId == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Sources to sync now: manually queued ones, and scheduled ones whose NextSyncAt has passed.
    /// Sources already syncing are skipped. Ordered by NextSyncAt (or CreatedAt when unset).
    /// </summary>
    public async Task<IReadOnlyList<KnowledgeSource>> GetDueSourcesAsync(DateTime nowUtc, int max, CancellationToken ct = default)
        => await _db.KnowledgeSources.AsNoTracking()
            .Where(s => s.Status != "syncing"
                     && (s.Status == "queued" ||
                         (s.Schedule != "manual" && s.NextSyncAt != null && s.NextSyncAt <= nowUtc)))
            .OrderBy(s => s.NextSyncAt ?? s.CreatedAt)
            .Take(Math.Max(1, max))
            .ToListAsync(ct);

    /// <summary>Marks the source as syncing with a conditional UPDATE; false when it is already
    /// syncing or does not exist.</summary>
    public async Task<bool> TryClaimAsync(int id, CancellationToken ct = default)
    {
        // The status check and the write are one UPDATE, so when two workers claim the same id,
        // only one sees a nonzero row count.
        var claimed = await _db.KnowledgeSources
            .Where(s => s.KnowledgeSourceId == id && s.Status != "syncing")
            .ExecuteUpdateAsync(set => set.SetProperty(s => s.Status, "syncing"), ct);
        return claimed > 0;
    }

    /// <summary>Run once at start: a source still marked syncing was cut off by a stop, so it is
    /// queued again.</summary>
    public async Task RequeueInterruptedAsync(CancellationToken ct = default)
        => await _db.KnowledgeSources.Where(s => s.Status == "syncing")
            .ExecuteUpdateAsync(set => set.SetProperty(s => s.Status, "queued"), ct);

    // ---------------- Chunks ----------------

    public async Task<IReadOnlyList<KnowledgeChunk>> GetChunksAsync(int sourceId, CancellationToken ct = default)
        => await _db.KnowledgeChunks.AsNoTracking()
            .Where(c => c.KnowledgeSourceId == sourceId)
            .OrderBy(c => c.Url).ThenBy(c => c.Ordinal)
            .ToListAsync(ct);

    /// <summary>
    /// Deletes the given chunks of the source and inserts the new ones in one transaction;
    /// on error nothing is committed and the exception propagates.
    /// </summary>
    public async Task ReplaceChunksAsync(int sourceId, IReadOnlyCollection<int> deleteIds,
        IReadOnlyCollection<KnowledgeChunk> add, CancellationToken ct = default)
    {
        // One transaction spans every delete batch and every insert batch, so a failure in any
        // SaveChanges or delete rolls all of them back; without it, earlier batches would stay
        // committed.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        foreach (var batch in deleteIds.Chunk(500))
        {
            // Deletes run in slices of 500 ids so the IN list stays bounded; the id list is copied
            // per slice so the query gets a concrete collection.
            var ids = batch.ToList();
            await _db.KnowledgeChunks
                .Where(c => c.KnowledgeSourceId == sourceId && ids.Contains(c.KnowledgeChunkId))
                .ExecuteDeleteAsync(ct);
        }
        foreach (var batch in add.Chunk(200))
        {
            foreach (var c in batch)
            {
                // Every added chunk is forced onto this source, whatever KnowledgeSourceId it
                // carried in.
                c.KnowledgeSourceId = sourceId;
                _db.KnowledgeChunks.Add(c);
            }
            await _db.SaveChangesAsync(ct);     // per batch
            // Detaching after each batch of 200 keeps the change tracker from growing across the
            // whole insert; for 1,000 chunks it never holds more than 200.
            foreach (var c in batch) _db.Entry(c).State = EntityState.Detached;
        }
        await tx.CommitAsync(ct);
    }

    public async Task UpdateEmbeddingsAsync(IReadOnlyCollection<KnowledgeChunk> chunks, CancellationToken ct = default)
    {
        foreach (var c in chunks)
        {
            // Only Embedding and EmbeddingModel are marked modified, so the UPDATE writes those
            // columns alone and other properties on the passed chunk are not saved.
            var entry = _db.KnowledgeChunks.Attach(c);
            entry.Property(x => x.Embedding).IsModified = true;
            entry.Property(x => x.EmbeddingModel).IsModified = true;
            // Each chunk is saved on its own, so a failure midway keeps the embeddings already
            // written.
            await _db.SaveChangesAsync(ct);
            _db.Entry(c).State = EntityState.Detached;
        }
    }

    /// <summary>Stable order by id.</summary>
    public async Task<IReadOnlyList<KnowledgeChunk>> GetAllChunksAsync(int max, CancellationToken ct = default)
        => await _db.KnowledgeChunks.AsNoTracking()
            .OrderBy(c => c.KnowledgeChunkId)
            .Take(Math.Max(1, max))
            .ToListAsync(ct);

    // ---------------- Bot test cases ----------------

    public async Task<IReadOnlyList<BotTestCase>> ListTestCasesAsync(CancellationToken ct = default)
        => await _db.BotTestCases.AsNoTracking().OrderBy(c => c.BotTestCaseId).ToListAsync(ct);

    public Task<BotTestCase?> GetTestCaseAsync(int id, CancellationToken ct = default)
        => _db.BotTestCases.AsNoTracking().FirstOrDefaultAsync(c => c.BotTestCaseId == id, ct);

    public async Task<BotTestCase> AddTestCaseAsync(BotTestCase testCase, CancellationToken ct = default)
    {
        _db.BotTestCases.Add(testCase);
        await _db.SaveChangesAsync(ct);
        _db.Entry(testCase).State = EntityState.Detached;
        return testCase;
    }

    public async Task UpdateTestCaseAsync(BotTestCase testCase, CancellationToken ct = default)
    {
        _db.BotTestCases.Update(testCase);
        await _db.SaveChangesAsync(ct);
        _db.Entry(testCase).State = EntityState.Detached;
    }

    public Task DeleteTestCaseAsync(int id, CancellationToken ct = default)
        => _db.BotTestCases.Where(c => c.BotTestCaseId == id).ExecuteDeleteAsync(ct);

    // ---------------- Bot test runs ----------------

    public async Task<BotTestRun> AddTestRunAsync(BotTestRun run, CancellationToken ct = default)
    {
        _db.BotTestRuns.Add(run);
        await _db.SaveChangesAsync(ct);
        _db.Entry(run).State = EntityState.Detached;
        return run;
    }

    public async Task UpdateTestRunAsync(BotTestRun run, CancellationToken ct = default)
    {
        _db.BotTestRuns.Update(run);
        await _db.SaveChangesAsync(ct);
        _db.Entry(run).State = EntityState.Detached;
    }

    public Task<BotTestRun?> GetTestRunAsync(int id, CancellationToken ct = default)
        => _db.BotTestRuns.AsNoTracking().FirstOrDefaultAsync(r => r.BotTestRunId == id, ct);

    /// <summary>
    /// Newest runs first, by descending id; max below one still returns one run.
    /// </summary>
    public async Task<IReadOnlyList<BotTestRun>> ListTestRunsAsync(int max, CancellationToken ct = default)
        => await _db.BotTestRuns.AsNoTracking()
            .OrderByDescending(r => r.BotTestRunId)
            .Take(Math.Max(1, max))
            .ToListAsync(ct);

    public async Task AddTestResultAsync(BotTestResult result, CancellationToken ct = default)
    {
        _db.BotTestResults.Add(result);
        await _db.SaveChangesAsync(ct);
        _db.Entry(result).State = EntityState.Detached;
    }

    public async Task<IReadOnlyList<BotTestResult>> GetTestResultsAsync(int runId, CancellationToken ct = default)
        => await _db.BotTestResults.AsNoTracking()
            .Where(r => r.BotTestRunId == runId)
            .OrderBy(r => r.BotTestResultId)
            .ToListAsync(ct);

    public async Task AddSourceUsesAsync(IReadOnlyCollection<BotSourceUse> uses, CancellationToken ct = default)
    {
        // An empty list returns early and skips the database round trip.
        if (uses.Count == 0) return;
        _db.BotSourceUses.AddRange(uses);
        await _db.SaveChangesAsync(ct);
        foreach (var c in uses) _db.Entry(c).State = EntityState.Detached;
    }

    /// <summary>
    /// Cited sources in [fromUtc, toUtc), grouped by source key, most cited first.
    /// The title is the greatest stored title of the group, or the key when there is none.
    /// </summary>
    public async Task<IReadOnlyList<(string Key, string Title, int Count)>> GetSourceUsageAsync(
        DateTime fromUtc, DateTime toUtc, int max, CancellationToken ct = default)
    {
        // The range includes fromUtc and excludes toUtc, so back-to-back windows never count a use
        // twice; Take always returns at least one row even when max is zero or negative.
        var rows = await _db.BotSourceUses.AsNoTracking()
            .Where(u => u.UsedAt >= fromUtc && u.UsedAt < toUtc)
            .GroupBy(u => u.SourceKey)
            .Select(g => new { Key = g.Key, Count = g.Count(), Title = g.Max(x => x.Title) })
            .OrderByDescending(x => x.Count)
            .Take(Math.Max(1, max))
            .ToListAsync(ct);
        // A group whose titles are all null falls back to its key as the title.
        return rows.Select(r => (r.Key, r.Title ?? r.Key, r.Count)).ToList();
    }
}
