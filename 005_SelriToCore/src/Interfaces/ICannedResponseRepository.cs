/*
 * Persists canned responses, with one read filtered by an agent's user id and another that returns
 * every stored response.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface ICannedResponseRepository
{
    Task<CannedResponse?> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Filters by agent user id, unlike GetAllAsync, which takes no filter.
    /// </summary>
    Task<IReadOnlyList<CannedResponse>> GetVisibleToAgentAsync(string agentUserId, CancellationToken ct = default);
    Task<IReadOnlyList<CannedResponse>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(CannedResponse entity, CancellationToken ct = default);
    Task UpdateAsync(CannedResponse entity, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
