using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Core.Interfaces;

public interface ILinearIssueRepository
{
    Task<IReadOnlyList<LinearIssueLink>> GetBySessionAsync(int sessionId, CancellationToken ct = default);
    Task<LinearIssueLink> AddAsync(LinearIssueLink link, CancellationToken ct = default);
    Task<bool> DeleteAsync(int sessionId, int linkId, CancellationToken ct = default);
}
