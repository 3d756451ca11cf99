/*
 * Declares the storage of issue links attached to conversations: list a session's links, add a
 * link, delete one by session and link id, and refresh a link's stored issue snapshot.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface ILinearIssueRepository
{
    Task<IReadOnlyList<LinearIssueLink>> GetBySessionAsync(int sessionId, CancellationToken ct = default);
    Task<LinearIssueLink> AddAsync(LinearIssueLink link, CancellationToken ct = default);
    Task<bool> DeleteAsync(int sessionId, int linkId, CancellationToken ct = default);
    /// <summary>Refreshes a link's stored snapshot of the issue (title, state, url).</summary>
    Task UpdateStateAsync(int linkId, string title, string? stateName, string? stateType, string? url, CancellationToken ct = default);
}
