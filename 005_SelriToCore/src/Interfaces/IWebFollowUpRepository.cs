/*
 * Declares storage behind e-mail follow-up of web chats. It keeps e-mail opt-outs, e-mail thread
 * rows matched by message ids, and session messages after a given id, and it adds messages.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IWebFollowUpRepository
{
    Task<bool> IsOptedOutAsync(string emailNormalized, CancellationToken ct = default);
    Task OptOutAsync(string emailNormalized, CancellationToken ct = default);
    Task AddThreadAsync(WebChatEmailThread row, CancellationToken ct = default);
    /// <summary>
    /// Matches against a list of message ids; null when none matches.
    /// </summary>
    Task<WebChatEmailThread?> FindThreadAsync(IReadOnlyList<string> messageIds, CancellationToken ct = default);
    Task<IReadOnlyList<SupportMessage>> GetMessagesAfterAsync(int sessionId, int afterMessageId, int max, CancellationToken ct = default);
    /// <summary>
    /// Returns the stored message, so a caller should use the result.
    /// </summary>
    Task<SupportMessage> AddMessageAsync(SupportMessage message, CancellationToken ct = default);
}
