/*
 * Reads and writes canned reply texts, which are either shared (no agent id) or owned by one
 * agent. Listings put shared entries first and then sort by title. Add and update stamp the UTC
 * timestamps before saving.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class CannedResponseRepository : ICannedResponseRepository
{
    private readonly SelriToDbContext _db;
    public CannedResponseRepository(SelriToDbContext db) { _db = db; }

    /// <summary>
    /// FindAsync checks entities this context already tracks before querying, and the result stays
    /// tracked.
    /// </summary>
    public async Task<CannedResponse?> GetByIdAsync(int id, CancellationToken ct = default)
        => await _db.CannedResponses.FindAsync(new object[] { id }, ct);

    /// <summary>
    /// An agent sees every shared entry plus their own, never another agent's.
    /// </summary>
    public async Task<IReadOnlyList<CannedResponse>> GetVisibleToAgentAsync(string agentUserId, CancellationToken ct = default)
        => await _db.CannedResponses
            .AsNoTracking()
            .Where(c => c.AgentUserId == null || c.AgentUserId == agentUserId)
            .OrderBy(c => c.AgentUserId == null ? 0 : 1)
            .ThenBy(c => c.Title)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<CannedResponse>> GetAllAsync(CancellationToken ct = default)
        => await _db.CannedResponses
            .AsNoTracking()
            .OrderBy(c => c.AgentUserId == null ? 0 : 1)
            .ThenBy(c => c.Title)
            .ToListAsync(ct);

    /// <summary>
    /// CreatedAt and UpdatedAt get the same instant, so they are equal until the first update.
    /// </summary>
    public async Task AddAsync(CannedResponse entity, CancellationToken ct = default)
    {
        entity.CreatedAt = entity.UpdatedAt = DateTime.UtcNow;
        _db.CannedResponses.Add(entity);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(CannedResponse entity, CancellationToken ct = default)
    {
        entity.UpdatedAt = DateTime.UtcNow;
        // Update marks every property as modified, so the CreatedAt held by the passed entity is
        // written back unchanged.
        _db.CannedResponses.Update(entity);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// An id with no row deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
        => await _db.CannedResponses
            .Where(c => c.CannedResponseId == id)
            .ExecuteDeleteAsync(ct);
}
