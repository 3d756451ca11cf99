/*
 * Declares the storage contract for missed chats (SupportMissChat). Missed chats can be found by
 * id, by recency, by e-mail address or by e-mail message ids, and can be added, updated singly or
 * in bulk, and deleted.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IMissChatRepository
{
    Task<SupportMissChat?> GetByIdAsync(int missChatId, CancellationToken ct = default);
    Task<IReadOnlyList<SupportMissChat>> GetRecentAsync(int top = 100, CancellationToken ct = default);
    Task<IReadOnlyList<SupportMissChat>> GetByEmailAsync(string email, CancellationToken ct = default);
    /// <summary>
    /// Matches against a whole list of e-mail message ids at once. It returns null when no missed
    /// chat matches.
    /// </summary>
    Task<SupportMissChat?> FindByEmailMessageIdAsync(IReadOnlyList<string> messageIds, CancellationToken ct = default);
    Task UpdateAsync(SupportMissChat miss, CancellationToken ct = default);
    Task AddAsync(SupportMissChat miss, CancellationToken ct = default);
    Task UpdateRangeAsync(IEnumerable<SupportMissChat> missChats, CancellationToken ct = default);
    Task DeleteAsync(int missChatId, CancellationToken ct = default);
}
