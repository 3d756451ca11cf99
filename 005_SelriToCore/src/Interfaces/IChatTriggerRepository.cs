/*
 * Persists chat triggers, with a separate read for the enabled ones.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IChatTriggerRepository
{
    Task<ChatTrigger?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<ChatTrigger>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns only the enabled subset, while GetAllAsync returns all triggers.
    /// </summary>
    Task<IReadOnlyList<ChatTrigger>> GetEnabledAsync(CancellationToken ct = default);
    Task AddAsync(ChatTrigger entity, CancellationToken ct = default);
    Task UpdateAsync(ChatTrigger entity, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
