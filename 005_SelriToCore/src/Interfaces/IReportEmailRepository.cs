/*
 * Declares storage for per-agent report e-mail subscriptions, keyed by agent user id. It also
 * records sends per period key through claim, release and mark-sent calls, and prunes records
 * older than a given time.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IReportEmailRepository
{
    Task<IReadOnlyList<ReportEmailSubscription>> ListAsync(CancellationToken ct = default);
    Task<ReportEmailSubscription?> GetAsync(string agentUserId, CancellationToken ct = default);
    Task SaveAsync(ReportEmailSubscription subscription, CancellationToken ct = default);
    Task DeleteAsync(string agentUserId, CancellationToken ct = default);
    /// <summary>
    /// Claim, release and mark-sent all take the same agent id and period key. Only the claim
    /// returns a bool to the caller.
    /// </summary>
    Task<bool> TryClaimAsync(string agentUserId, string periodKey, DateTime nowUtc, CancellationToken ct = default);
    Task ReleaseAsync(string agentUserId, string periodKey, CancellationToken ct = default);
    Task MarkSentAsync(string agentUserId, string periodKey, DateTime nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Gives the last sent time for each agent user id.
    /// </summary>
    Task<IReadOnlyDictionary<string, DateTime>> LastSentAsync(CancellationToken ct = default);
    Task PruneAsync(DateTime beforeUtc, CancellationToken ct = default);
}
