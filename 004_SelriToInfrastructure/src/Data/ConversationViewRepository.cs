/*
 * Stores conversation views and two per-agent settings, the signature and the time-zone
 * preference, through one injected context. Read methods query without tracking, so the entities
 * they return are detached. Each write method calls SaveChangesAsync itself, so every call commits
 * on its own. Visible views are the shared ones plus those whose owner is the given login, with
 * shared views first and then sorted by name. The signature and time-zone saves look up the
 * agent's row by login, then insert, update or remove it.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

/// <summary>
/// EF Core / SQL Server implementation of <see cref="IConversationViewRepository"/>.
/// Owns the conversation-view catalog and the per-agent personalisation rows.
/// </summary>
public class ConversationViewRepository : IConversationViewRepository
{
    /// <summary>
    /// One context serves every method, so entities loaded with tracking here stay tracked for
    /// later calls on this instance.
    /// </summary>
    private readonly SelriToDbContext _db;

    public ConversationViewRepository(SelriToDbContext db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ConversationView>> GetVisibleAsync(string login, CancellationToken ct = default) =>
        await _db.ConversationViews.AsNoTracking()
            .Where(v => v.Shared || v.OwnerId == login)
            .OrderByDescending(v => v.Shared)
            .ThenBy(v => v.Name)
            .ToListAsync(ct);

    /// <inheritdoc />
    public async Task<ConversationView?> GetAsync(int viewId, CancellationToken ct = default) =>
        await _db.ConversationViews.AsNoTracking().FirstOrDefaultAsync(v => v.ViewId == viewId, ct);

    /// <inheritdoc />
    public async Task<int> CountOwnedAsync(string login, CancellationToken ct = default) =>
        await _db.ConversationViews.CountAsync(v => v.OwnerId == login && !v.Shared, ct);

    /// <inheritdoc />
    public async Task<int> CountSharedAsync(CancellationToken ct = default) =>
        await _db.ConversationViews.CountAsync(v => v.Shared, ct);

    /// <inheritdoc />
    public async Task<ConversationView> AddAsync(ConversationView view, CancellationToken ct = default)
    {
        // After SaveChangesAsync, any store-generated values are set on this same instance, and
        // that instance is what gets returned.
        _db.ConversationViews.Add(view);
        await _db.SaveChangesAsync(ct);
        return view;
    }

    /// <inheritdoc />
    public async Task UpdateAsync(ConversationView view, CancellationToken ct = default)
    {
        // Update marks every property as modified, so all columns are written, not only the
        // changed ones.
        _db.ConversationViews.Update(view);
        await _db.SaveChangesAsync(ct);
        // Detach the entity we just tracked so a later update of the same view on this context doesn't hit an identity conflict.
        _db.Entry(view).State = EntityState.Detached;
    }

    /// <inheritdoc />
    public async Task DeleteAsync(int viewId, CancellationToken ct = default)
    {
        // This query tracks the entity because Remove needs a tracked one. An unknown id returns
        // quietly and saves nothing.
        var view = await _db.ConversationViews.FirstOrDefaultAsync(v => v.ViewId == viewId, ct);
        if (view == null) return;
        _db.ConversationViews.Remove(view);
        await _db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task<AgentSignature?> GetSignatureAsync(string login, CancellationToken ct = default) =>
        await _db.AgentSignatures.AsNoTracking().FirstOrDefaultAsync(s => s.AgentUserId == login, ct);

    /// <inheritdoc />
    public async Task SaveSignatureAsync(string login, string body, CancellationToken ct = default)
    {
        var existing = await _db.AgentSignatures.FirstOrDefaultAsync(s => s.AgentUserId == login, ct);
        // A null, empty or whitespace body clears the signature. The row is deleted if it exists,
        // and nothing is ever inserted.
        if (string.IsNullOrWhiteSpace(body))
        {
            if (existing != null) _db.AgentSignatures.Remove(existing);
        }
        else
        {
            // A non-blank body is upserted: a new row if none exists, otherwise the tracked row is
            // changed in place.
            if (existing == null)
                _db.AgentSignatures.Add(new AgentSignature { AgentUserId = login, Body = body, UpdatedAt = DateTime.UtcNow });
            else
            {
                existing.Body = body;
                existing.UpdatedAt = DateTime.UtcNow;
            }
        }
        // This runs on every branch; if nothing changed, it writes nothing.
        await _db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task<AgentPreference?> GetPreferenceAsync(string login, CancellationToken ct = default) =>
        await _db.AgentPreferences.AsNoTracking().FirstOrDefaultAsync(p => p.AgentUserId == login, ct);

    /// <inheritdoc />
    public async Task SaveTimeZoneAsync(string login, string? timeZoneId, CancellationToken ct = default)
    {
        var existing = await _db.AgentPreferences.FirstOrDefaultAsync(p => p.AgentUserId == login, ct);
        if (existing == null)
        {
            // Unlike signatures, a null time zone never deletes a row. With no row, there is
            // nothing to store and the method returns. With a row, null is written into it.
            if (timeZoneId == null) return;
            _db.AgentPreferences.Add(new AgentPreference { AgentUserId = login, TimeZoneId = timeZoneId, UpdatedAt = DateTime.UtcNow });
        }
        else
        {
            existing.TimeZoneId = timeZoneId;
            existing.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }
}
