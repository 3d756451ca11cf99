/*
 * Declares storage for bot flows: the editable flows, numbered published versions of their graph
 * JSON, one active-flow setting, and per-node counters. Versions and node statistics are addressed
 * by a flow id together with an int version, the same type that PublishAsync returns.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IBotFlowRepository
{
    Task<IReadOnlyList<BotFlow>> GetAllAsync(CancellationToken ct = default);
    Task<BotFlow?> GetAsync(int botFlowId, CancellationToken ct = default);
    Task<BotFlow> CreateAsync(BotFlow flow, CancellationToken ct = default);
    Task UpdateAsync(BotFlow flow, CancellationToken ct = default);
    Task<bool> DeleteAsync(int botFlowId, CancellationToken ct = default);
    /// <summary>
    /// The graph is passed as a JSON string, and the publish time comes from the caller rather than
    /// being read inside the store.
    /// </summary>
    Task<int> PublishAsync(int botFlowId, string graphJson, string? publishedBy, DateTime now, CancellationToken ct = default);
    Task<IReadOnlyList<BotFlowVersion>> GetVersionsAsync(int botFlowId, CancellationToken ct = default);
    Task<BotFlowVersion?> GetVersionAsync(int botFlowId, int version, CancellationToken ct = default);
    /// <summary>
    /// The id is nullable, so null is a valid argument here.
    /// </summary>
    Task SetActiveAsync(int? botFlowId, CancellationToken ct = default);
    Task<BotFlow?> GetActiveAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes two separate sets of node keys, reached and continued, for one flow version in a
    /// single call.
    /// </summary>
    Task AddNodeCountsAsync(int botFlowId, int version, IReadOnlyCollection<string> reached, IReadOnlyCollection<string> continued, CancellationToken ct = default);
    Task<IReadOnlyList<BotFlowNodeStat>> GetNodeStatsAsync(int botFlowId, int version, CancellationToken ct = default);
}
