using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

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
}
