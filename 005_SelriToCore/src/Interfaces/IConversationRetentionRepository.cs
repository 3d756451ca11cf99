/*
 * Supports conversation retention. It counts and finds conversations older than a cutoff, counts
 * held ones separately, reads their message text, and sets or releases legal holds per session.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IConversationRetentionRepository
{
    Task<int> CountExpiredAsync(DateTime cutoffUtc, CancellationToken ct = default);
    /// <summary>
    /// Counts held conversations apart from the expired total.
    /// </summary>
    Task<int> CountHeldExpiredAsync(DateTime cutoffUtc, CancellationToken ct = default);
    /// <summary>
    /// The max argument caps how many session ids come back.
    /// </summary>
    Task<IReadOnlyList<int>> FindExpiredAsync(DateTime cutoffUtc, int max, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetMessageContentAsync( IReadOnlyCollection<int> sessionIds, CancellationToken ct = default);
    Task<bool> ConversationExistsAsync(int sessionId, CancellationToken ct = default);
    Task<IReadOnlyList<ConversationLegalHold>> GetHoldsAsync(CancellationToken ct = default);
    Task SetHoldAsync(int sessionId, string heldBy, string? reason, CancellationToken ct = default);
    /// <summary>
    /// The bool result reports whether a hold was released.
    /// </summary>
    Task<bool> ReleaseHoldAsync(int sessionId, CancellationToken ct = default);
}
