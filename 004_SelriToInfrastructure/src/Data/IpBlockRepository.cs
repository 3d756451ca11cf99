/*
 * Reads and writes IP blocks through the database context, listing all blocks or only unexpired
 * ones, newest first; adds are saved at once, and deletes run as one database command.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class IpBlockRepository : IIpBlockRepository
{
    private readonly SelriToDbContext _db;

    public IpBlockRepository(SelriToDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<IpBlock>> GetAllAsync(CancellationToken ct = default)
    {
        return await _db.IpBlocks
            .AsNoTracking()
            .OrderByDescending(b => b.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// A block with no expiry never lapses, and one expiring exactly at nowUtc still counts as
    /// active.
    /// </summary>
    public async Task<IReadOnlyList<IpBlock>> GetActiveAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        return await _db.IpBlocks
            .AsNoTracking()
            .Where(b => !b.ExpiresAt.HasValue || b.ExpiresAt.Value >= nowUtc)
            .OrderByDescending(b => b.CreatedAt)
            .ToListAsync(ct);
    }

    public async Task<IpBlock?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // Returns a tracked entity, or null when no row matches.
        return await _db.IpBlocks.FindAsync(new object[] { id }, ct);
    }

    public async Task AddAsync(IpBlock entity, CancellationToken ct = default)
    {
        // Overwrites any CreatedAt the caller set with the current UTC time.
        entity.CreatedAt = DateTime.UtcNow;
        _db.IpBlocks.Add(entity);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // Deletes in the database without loading the row or calling SaveChangesAsync; an unknown
        // id removes nothing.
        await _db.IpBlocks.Where(b => b.IpBlockId == id).ExecuteDeleteAsync(ct);
    }
}
