/*
 * Tracks import jobs and a capped error log per job. It maps external records, identified by
 * source key, kind and external id, to local records. Each create method takes the entity with its
 * ImportedRecord mapping and has a nullable return.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IImportRepository
{
    Task<ImportJob> CreateJobAsync(ImportJob job, CancellationToken ct = default);
    Task<ImportJob?> GetJobAsync(int jobId, CancellationToken ct = default);
    Task<IReadOnlyList<ImportJob>> ListJobsAsync(int max, CancellationToken ct = default);
    Task SaveJobAsync(ImportJob job, CancellationToken ct = default);
    Task<IReadOnlyList<ImportJob>> GetActiveJobsAsync(CancellationToken ct = default);
    Task DeleteJobAsync(int jobId, CancellationToken ct = default);
    /// <summary>
    /// Removes stale jobs before the cutoff and returns an int count.
    /// </summary>
    Task<int> PurgeStaleAsync(DateTime cutoffUtc, CancellationToken ct = default);
    /// <summary>
    /// The cap is passed on each call, and the bool result tells whether the error was added.
    /// </summary>
    Task<bool> AddErrorAsync(ImportItemError error, int cap, CancellationToken ct = default);
    Task<IReadOnlyList<ImportItemError>> GetErrorsAsync(int jobId, int max, CancellationToken ct = default);
    Task<ImportMapping?> GetMappingAsync(string sourceKey, string kind, string externalId, CancellationToken ct = default);
    /// <summary>
    /// Returns mappings keyed by external id for one source key and kind.
    /// </summary>
    Task<IReadOnlyDictionary<string, ImportMapping>> GetMappingsAsync( string sourceKey, string kind, IReadOnlyCollection<string> externalIds, CancellationToken ct = default);
    /// <summary>
    /// The bool result reports whether the mapping was added.
    /// </summary>
    Task<bool> TryAddMappingAsync(ImportedRecord record, CancellationToken ct = default);
    Task<bool> IsImportedSessionAsync(int sessionId, CancellationToken ct = default);
    Task<Contact?> CreateContactAsync(Contact contact, ImportedRecord mapping, CancellationToken ct = default);
    Task<ConversationLabel?> CreateLabelAsync(ConversationLabel label, ImportedRecord mapping, CancellationToken ct = default);
    Task<CannedResponse?> CreateCannedResponseAsync(CannedResponse canned, ImportedRecord mapping, CancellationToken ct = default);
    /// <summary>
    /// A conversation is created together with its messages, notes and mapping in one call.
    /// </summary>
    Task<SupportSession?> CreateConversationAsync( SupportSession session, IReadOnlyList<SupportMessage> messages, IReadOnlyList<ConversationNote> notes, ImportedRecord mapping, CancellationToken ct = default);
}
