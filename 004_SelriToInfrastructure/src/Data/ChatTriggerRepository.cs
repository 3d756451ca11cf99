using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class ChatTriggerRepository(SelriToDbContext db, SnapshotCache<IReadOnlyList<ChatTrigger>>? enabled = null)
    : IChatTriggerRepository
{
    public async Task<ChatTrigger?> GetByIdAsync(int id, CancellationToken ct = default)
        => await db.ChatTriggers.FindAsync([id], ct);

    /// <summary>All triggers (admin list page). Short-lived DbContext per caller, so tracking would only bloat the change tracker — use AsNoTracking.</summary>
    public async Task<IReadOnlyList<ChatTrigger>> GetAllAsync(CancellationToken ct = default)
        => await db.ChatTriggers.AsNoTracking().OrderByDescending(t => t.UpdatedAt).ToListAsync(ct);

    /// <summary>
    /// Enabled triggers only (the chat-pipeline hot path). Served from the injected <see cref="SnapshotCache{T}"/>
    /// when registered — so concurrent messages share one
    /// query instead of each running <c>SELECT … WHERE Enabled = 1</c>, and every writer below calls
    /// <see cref="SnapshotCache{T}.Invalidate"/> to drop it. When disabled, it falls through to the plain query.
    /// </summary>
    public async Task<IReadOnlyList<ChatTrigger>> GetEnabledAsync(CancellationToken ct = default)
    {
        if (enabled is null)
            return await QueryEnabledAsync(ct);
        // The factory runs the query only when the cache decides to refresh, so concurrent callers
        // share one result list.
        return await enabled.GetAsync(() => QueryEnabledAsync(ct));
    }

    public async Task AddAsync(ChatTrigger entity, CancellationToken ct = default)
    {
        // Both stamps get the same instant, so a new trigger sorts by UpdatedAt alongside edited
        // ones in GetAllAsync.
        entity.CreatedAt = entity.UpdatedAt = DateTime.UtcNow;
        db.ChatTriggers.Add(entity);
        // The cache is cleared in finally so a failed or cancelled save still drops the snapshot;
        // the next enabled-trigger read then queries the database instead of serving a list that
        // may not match it.
        try { await db.SaveChangesAsync(ct); }
        finally { enabled?.Invalidate(); }
    }

    public async Task UpdateAsync(ChatTrigger entity, CancellationToken ct = default)
    {
        entity.UpdatedAt = DateTime.UtcNow;
        // Update marks the whole entity modified, so every column is written, not just the changed
        // ones.
        db.ChatTriggers.Update(entity);
        try { await db.SaveChangesAsync(ct); }
        finally { enabled?.Invalidate(); }
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // ExecuteDeleteAsync runs straight against the database without loading or tracking the
        // row; an id that matches nothing deletes zero rows and throws nothing, yet the cache is
        // still cleared.
        try { await db.ChatTriggers.Where(t => t.TriggerId == id).ExecuteDeleteAsync(ct); }
        finally { enabled?.Invalidate(); }
    }

    // The actual DB read behind the cache (also the no-cache fallback path).
    private async Task<IReadOnlyList<ChatTrigger>> QueryEnabledAsync(CancellationToken ct)
        => await db.ChatTriggers.AsNoTracking()
            .Where(t => t.Enabled)
            .OrderBy(t => t.TriggerId)
            .ToListAsync(ct);
}
