using System.Text.Json;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

/// <summary>
/// Stores bot-flow designs + published versions. Pure relational access.
/// </summary>
public class BotFlowRepository : IBotFlowRepository
{
    private readonly SelriToDbContext _db;
    public BotFlowRepository(SelriToDbContext db) { _db = db; }

    /// <summary>
    /// Ordering by BotFlowId after Name keeps flows with the same name in a stable order.
    /// </summary>
    public async Task<IReadOnlyList<BotFlow>> GetAllAsync(CancellationToken ct = default)
        => await _db.BotFlows.AsNoTracking()
            .OrderBy(f => f.Name).ThenBy(f => f.BotFlowId)
            .ToListAsync(ct);

    public Task<BotFlow?> GetAsync(int botFlowId, CancellationToken ct = default)
        => _db.BotFlows.AsNoTracking().FirstOrDefaultAsync(f => f.BotFlowId == botFlowId, ct);

    public async Task<BotFlow> CreateAsync(BotFlow flow, CancellationToken ct = default)
    {
        _db.BotFlows.Add(flow);
        await _db.SaveChangesAsync(ct);
        // Detached so this context does not keep serving or overwriting the caller's instance in
        // later calls. The generated BotFlowId is already set on it.
        _db.Entry(flow).State = EntityState.Detached;
        return flow;
    }

    public async Task UpdateAsync(BotFlow flow, CancellationToken ct = default)
    {
        // Loaded as tracked so only the four copied fields are written. A missing flow is ignored
        // without error.
        var row = await _db.BotFlows.FirstOrDefaultAsync(f => f.BotFlowId == flow.BotFlowId, ct);
        if (row == null) return;
        row.Name      = flow.Name;
        row.DraftJson = flow.DraftJson;
        row.UpdatedAt = flow.UpdatedAt;
        row.UpdatedBy = flow.UpdatedBy;
        await _db.SaveChangesAsync(ct);
        _db.Entry(row).State = EntityState.Detached;
    }

    /// <summary>
    /// Deletes the flow and any rows that reference it.
    /// Returns false when no such flow exists.
    /// </summary>
    public async Task<bool> DeleteAsync(int botFlowId, CancellationToken ct = default)
    {
        // Returns the number of flow rows removed. Versions and node stats are deleted even when
        // no flow matched, and the result only reports the flow row.
        var deleted = await _db.BotFlows
            .Where(f => f.BotFlowId == botFlowId)
            .ExecuteDeleteAsync(ct);
        await _db.BotFlowVersions
            .Where(v => v.BotFlowId == botFlowId).ExecuteDeleteAsync(ct);
        await _db.BotFlowNodeStats
            .Where(s => s.BotFlowId == botFlowId).ExecuteDeleteAsync(ct);
        return deleted > 0;
    }

    /// <summary>
    /// Snapshots the graph as an immutable published version numbered MAX+1
    /// within the flow and points the flow at it. On a unique race the write
    /// is retried with a recomputed number.
    /// Returns the newly created version number.
    /// </summary>
    public async Task<int> PublishAsync(int botFlowId, string graphJson, string? publishedBy, DateTime now, CancellationToken ct = default)
    {
        const int maxRetries = 10;
        // Up to 11 attempts, since attempt runs from 0 to maxRetries inclusive. After the last
        // failure the DbUpdateException is rethrown.
        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            var max = await _db.BotFlowVersions.Where(v => v.BotFlowId == botFlowId)
                .Select(v => (int?)v.Version).MaxAsync(ct);

            var version = new BotFlowVersion
            {
                BotFlowId   = botFlowId,
                Version     = (max ?? 0) + 1,
                GraphJson   = graphJson,
                PublishedAt = now,
                PublishedBy = publishedBy
            };

            _db.BotFlowVersions.Add(version);
            try
            {
                await _db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                // Detached so the failed insert is not sent again by the next SaveChangesAsync;
                // the loop then rereads MAX and tries the next number.
                _db.Entry(version).State = EntityState.Detached;
                if (attempt >= maxRetries) throw;
                // Rare: a concurrent publish beat us — recompute & retry.
                continue;
            }

            // Runs only after the version row is saved, so PublishedVersion never points at an
            // unsaved version.
            await _db.BotFlows
                .Where(f => f.BotFlowId == botFlowId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(f => f.PublishedVersion, (int?)version.Version)
                    .SetProperty(f => f.UpdatedAt, now), ct);
            return version.Version;
        }
        // Reached only if the loop exits without returning or throwing, and the shown loop never
        // does that.
        throw new InvalidOperationException("BotFlow publish: unreachable retry exit.");
    }

    public async Task<IReadOnlyList<BotFlowVersion>> GetVersionsAsync(int botFlowId, CancellationToken ct = default)
        => await _db.BotFlowVersions.AsNoTracking()
            .Where(v => v.BotFlowId == botFlowId).OrderByDescending(v => v.Version)
            .ToListAsync(ct);

    public Task<BotFlowVersion?> GetVersionAsync(int botFlowId, int version, CancellationToken ct = default)
        => _db.BotFlowVersions.AsNoTracking()
            .FirstOrDefaultAsync(v => v.BotFlowId == botFlowId && v.Version == version, ct);

    /// <summary>
    /// Activate a flow for new-conversation routing:
    /// - Activate: ExecuteUpdateAsync sets active=true ONLY where PublishedVersion != null.
    ///   No publish → 0 rows.
    /// - Deactivate: a single UPDATE clearing every active flow.
    /// </summary>
    public async Task SetActiveAsync(int? botFlowId, CancellationToken ct = default)
    {
        if (botFlowId.HasValue)
        {
            // A flow without a published version is not matched, so the call changes nothing and
            // raises no error. Other active flows are left active.
            await _db.BotFlows
                .Where(f => f.BotFlowId == botFlowId.Value && f.PublishedVersion != null)
                .ExecuteUpdateAsync(s => s.SetProperty(f => f.IsActive, true), ct);
        }
        else
        {
            await _db.BotFlows
                .Where(f => f.IsActive)
                .ExecuteUpdateAsync(s => s.SetProperty(f => f.IsActive, false), ct);
        }
    }

    /// <summary>
    /// Several flows can be active at once, so the lowest BotFlowId wins. The published check also
    /// skips flows that have no version.
    /// </summary>
    public Task<BotFlow?> GetActiveAsync(CancellationToken ct = default)
        => _db.BotFlows.AsNoTracking()
               .Where(f => f.IsActive && f.PublishedVersion != null)
               .OrderBy(f => f.BotFlowId)
               .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Increments reached/continued for every node id in `nodes` at (botFlowId,
    /// version); creates missing rows. `reached` counts node-arrivals, `continued`
    /// counts nodes that the customer moved past.
    /// </summary>
    public async Task AddNodeCountsAsync(int botFlowId, int version, IReadOnlyCollection<string> reached, IReadOnlyCollection<string> continued, CancellationToken ct = default)
    {
        // A node in both lists is handled once, adding 1 to each counter. Null, empty and ids
        // longer than 40 characters are dropped. Sorting gives every caller the same row order.
        var nodes = reached.Concat(continued)
            .Where(n => !string.IsNullOrEmpty(n) && n.Length <= 40)
            .Distinct()
            .OrderBy(n => n)
            .ToList();
        if (nodes.Count == 0) return;

        // Each node row updated independently. Sorted consistently, so
        // concurrent conversations lock rows in one order.
        foreach (var node in nodes)
        {
            var addReached = reached.Contains(node) ? 1 : 0;
            var addContinued = continued.Contains(node) ? 1 : 0;
            // Kept as a guard, though every node in the list came from one of the two collections.
            if (addReached == 0 && addContinued == 0) continue;

            if (!await _db.BotFlowNodeStats.AnyAsync(
                s => s.BotFlowId == botFlowId && s.Version == version && s.NodeId == node, ct))
            {
                var added = new BotFlowNodeStat { BotFlowId = botFlowId, Version = version, NodeId = node, Reached = addReached, Continued = addContinued };
                _db.BotFlowNodeStats.Add(added);
                try { await _db.SaveChangesAsync(ct); continue; }
                catch (DbUpdateException)
                {
                    // Detaching the failed entity keeps the next SaveChangesAsync from retrying
                    // the same insert; the increment below is then applied to the existing row.
                    _db.Entry(added).State = EntityState.Detached;
                    // Lost the insert race → the row now exists; fall through to increment it.
                }
            }
            await _db.BotFlowNodeStats
                .Where(s => s.BotFlowId == botFlowId && s.Version == version && s.NodeId == node)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.Reached, x => x.Reached + addReached)
                    .SetProperty(x => x.Continued, x => x.Continued + addContinued), ct);
        }
    }

    public async Task<IReadOnlyList<BotFlowNodeStat>> GetNodeStatsAsync(int botFlowId, int version, CancellationToken ct = default)
        => await _db.BotFlowNodeStats.AsNoTracking()
            .Where(s => s.BotFlowId == botFlowId && s.Version == version)
            .ToListAsync(ct);
}
