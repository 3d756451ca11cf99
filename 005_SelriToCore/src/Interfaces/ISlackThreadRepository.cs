/*
 * Declares storage that links support sessions to Slack threads, found by channel id and thread
 * timestamp. It lists sessions that have no thread yet and active threads, and reads a session's
 * messages after a given message id.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface ISlackThreadRepository
{
    Task<SlackThread?> GetBySessionAsync(int sessionId, CancellationToken ct = default);
    Task<SlackThread?> GetByThreadAsync(string channelId, string threadTs, CancellationToken ct = default);
    /// <summary>
    /// The bool result tells the caller whether the thread was added.
    /// </summary>
    Task<bool> TryAddAsync(SlackThread thread, CancellationToken ct = default);
    Task<IReadOnlyList<SupportSession>> GetUnthreadedSessionsAsync(DateTime sinceUtc, int max, CancellationToken ct = default);
    Task<IReadOnlyList<SlackThread>> GetActiveThreadsAsync(DateTime activeSinceUtc, int max, CancellationToken ct = default);
    /// <summary>
    /// Returns at most max messages, after the given message id.
    /// </summary>
    Task<IReadOnlyList<SupportMessage>> GetMessagesAfterAsync(int sessionId, int afterMessageId, int max, CancellationToken ct = default);
    /// <summary>Moves a thread's mark past the messages already posted to it.</summary>
    Task UpdateLastMessageAsync(int sessionId, int lastMessageId, CancellationToken ct = default);
}
