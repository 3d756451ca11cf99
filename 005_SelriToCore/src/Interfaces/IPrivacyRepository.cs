using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IPrivacyRepository
{
    Task<IReadOnlyDictionary<string, IReadOnlyList<object>>> ExportAsync(PrivacyScope scope, CancellationToken ct = default);
    Task<ConversationPurgeCounts> PurgeConversationsAsync(IReadOnlyCollection<int> sessionIds, CancellationToken ct = default);
    /// <summary>Erases the subject's rows in the related tables of <see cref="ExportAsync"/>; the count per table.</summary>
    Task<IReadOnlyDictionary<string, int>> EraseAsync(PrivacyScope scope, CancellationToken ct = default);
}
