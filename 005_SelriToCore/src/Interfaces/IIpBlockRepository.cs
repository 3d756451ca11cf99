/*
 * Stores IP blocks, with a separate read for the blocks active at a given UTC time.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IIpBlockRepository
{
    Task<IReadOnlyList<IpBlock>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Active means active at the nowUtc the caller passes in.
    /// </summary>
    Task<IReadOnlyList<IpBlock>> GetActiveAsync(DateTime nowUtc, CancellationToken ct = default);
    Task<IpBlock?> GetByIdAsync(int id, CancellationToken ct = default);
    Task AddAsync(IpBlock entity, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
