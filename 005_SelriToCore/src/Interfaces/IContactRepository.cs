/*
 * Stores contacts with their attributes, notes and linked sessions. It supports paged and capped
 * queries, visibility checks, erasure, merging, label renaming across contacts, and saved
 * segments.
 */
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IContactRepository
{
    Task<Contact?> GetAsync(int contactId, CancellationToken ct = default);
    /// <summary>
    /// The parameter is the normalized email, so callers normalize before the lookup.
    /// </summary>
    Task<Contact?> GetByEmailAsync(string emailNormalized, CancellationToken ct = default);
    /// <summary>
    /// Finds a contact by visitor id while leaving out the given session.
    /// </summary>
    Task<Contact?> GetByVisitorIdAsync(string visitorId, int exceptSessionId, CancellationToken ct = default);
    Task<Contact> CreateAsync(Contact contact, CancellationToken ct = default);
    Task UpdateAsync(Contact contact, CancellationToken ct = default);
    Task<ContactPage> QueryAsync(ContactQuery query, CancellationToken ct = default);
    Task<IReadOnlyList<Contact>> QueryAllAsync(ContactQuery query, int max, CancellationToken ct = default);
    /// <summary>
    /// Visibility depends on both a scope and an agent string.
    /// </summary>
    Task<bool> IsVisibleAsync(int contactId, ContactScope scope, string agent, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, string>> GetAttributesAsync(int contactId, CancellationToken ct = default);
    /// <summary>
    /// Batch overload that returns an attribute dictionary per contact id.
    /// </summary>
    Task<IReadOnlyDictionary<int, IReadOnlyDictionary<string, string>>> GetAttributesAsync( IReadOnlyCollection<int> contactIds, CancellationToken ct = default);
    /// <summary>
    /// Each change is a value and number pair, and both parts are nullable.
    /// </summary>
    Task SetAttributesAsync(int contactId, IReadOnlyDictionary<string, (string? Value, double? Num)> changes, CancellationToken ct = default);
    /// <summary>
    /// The participant filter is optional, and results are capped at max.
    /// </summary>
    Task<IReadOnlyList<SupportSession>> GetSessionsAsync(int contactId, string? participant, int max, CancellationToken ct = default);
    /// <summary>
    /// The after-id and max parameters allow batched passes, each starting past a session id.
    /// </summary>
    Task<IReadOnlyList<int>> GetUnlinkedSessionIdsAsync(int afterSessionId, int max, CancellationToken ct = default);
    Task<ContactNote> AddNoteAsync(ContactNote note, CancellationToken ct = default);
    Task<IReadOnlyList<ContactNote>> GetNotesAsync(int contactId, CancellationToken ct = default);
    Task<ContactNote?> GetNoteAsync(int noteId, CancellationToken ct = default);
    Task DeleteNoteAsync(int noteId, CancellationToken ct = default);
    /// <summary>
    /// Erases many contacts at once and returns how many contacts and notes were removed.
    /// </summary>
    Task<(int contacts, int notes)> EraseAsync(IReadOnlyCollection<int> contactIds, CancellationToken ct = default);
    /// <summary>Folds a duplicate into the survivor (saved as given); returns the conversations, notes and attribute values moved.</summary>
    Task<(int conversations, int notes, int attributes)> MergeAsync(Contact survivor, int mergedId, CancellationToken ct = default);
    /// <summary>
    /// The new name is produced by the caller's function, and the call returns an int count.
    /// </summary>
    Task<int> RenameLabelAsync(string oldName, Func<string, string> rename, CancellationToken ct = default);
    /// <summary>
    /// Maps a set of session ids to the contact ids linked to them.
    /// </summary>
    Task<IReadOnlyList<int>> GetContactIdsForSessionsAsync(IReadOnlyCollection<int> sessionIds, CancellationToken ct = default);
    Task<IReadOnlyList<ContactSegment>> GetSegmentsAsync(CancellationToken ct = default);
    Task<ContactSegment?> GetSegmentAsync(int segmentId, CancellationToken ct = default);
    /// <summary>
    /// Save returns the stored segment.
    /// </summary>
    Task<ContactSegment> SaveSegmentAsync(ContactSegment segment, CancellationToken ct = default);
    Task DeleteSegmentAsync(int segmentId, CancellationToken ct = default);
}
