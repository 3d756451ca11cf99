using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IConversationRepository
{
    Task<ConversationNote> AddNoteAsync( ConversationNote note, IEnumerable<string> mentionedAgentIds, CancellationToken ct = default);
    Task<IReadOnlyList<ConversationNote>> GetNotesAsync(int sessionId, CancellationToken ct = default);
    Task<ConversationNote?> GetNoteAsync(int noteId, CancellationToken ct = default);
    Task DeleteNoteAsync(int noteId, CancellationToken ct = default);
    Task<int> RedactNotesAsync(IReadOnlyCollection<int> sessionIds, CancellationToken ct = default);
    Task<IReadOnlyList<AgentMention>> GetMentionsAsync( string agentUserId, bool unreadOnly, int max, CancellationToken ct = default);
    Task<int> CountUnreadMentionsAsync(string agentUserId, CancellationToken ct = default);
    Task<bool> MarkMentionReadAsync(int mentionId, string agentUserId, CancellationToken ct = default);
    Task<int> MarkAllMentionsReadAsync(string agentUserId, CancellationToken ct = default);
    Task<bool> IsMentionedInAsync(int sessionId, string agentUserId, CancellationToken ct = default);
    Task<IReadOnlyList<ConversationLabel>> GetLabelsAsync(CancellationToken ct = default);
    Task<ConversationLabel?> GetLabelAsync(int labelId, CancellationToken ct = default);
    Task<ConversationLabel> CreateLabelAsync(ConversationLabel label, CancellationToken ct = default);
    Task UpdateLabelAsync(ConversationLabel label, CancellationToken ct = default);
    Task DeleteLabelAsync(int labelId, CancellationToken ct = default);

    /// <summary>
    /// Merges one conversation into another in one transaction: both rows are reloaded and handed
    /// to <paramref name="apply"/> (an error it returns stops the merge), then the source's
    /// messages and notes move to the target and the attributes the target lacks are copied.
    /// Null when either conversation is gone.
    /// </summary>
    Task<ConversationMergeOutcome?> MergeAsync(int targetId, int sourceId,
        Func<SupportSession, SupportSession, string?> apply, CancellationToken ct = default);
}

/// <summary>What a merge did: the refusal, or how many messages and notes moved and attributes were copied.</summary>
public sealed record ConversationMergeOutcome(string? Error, int Messages, int Notes, int Attributes);
