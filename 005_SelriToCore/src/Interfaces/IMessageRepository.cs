/*
 * Declares the storage contract for chat messages. Support messages are keyed by an int session
 * id; log messages are keyed by a channel name, or by a location and place name. It covers reads,
 * single and bulk writes, deletion by age in days, and a text search limited to a given set of
 * session ids.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IMessageRepository
{
    Task<IReadOnlyList<SupportMessage>> GetBySessionIdAsync(int sessionId, int? maxMessages = null, CancellationToken ct = default);
    Task<IReadOnlyList<LogMessage>> GetChannelHistoryAsync(string channelName, int maxCount, DateTime afterDate, CancellationToken ct = default);
    Task<bool> HasMessageFromSinceAsync(int sessionId, string senderId, DateTime sinceUtc, CancellationToken ct = default);
    Task LogSupportMessageAsync(SupportMessage message, CancellationToken ct = default);
    Task UpdateRangeAsync(IEnumerable<SupportMessage> messages, CancellationToken ct = default);
    Task LogMessageAsync(LogMessage message, CancellationToken ct = default);
    Task DeleteBeforeDaysAsync(int days, CancellationToken ct = default);
    /// <summary>
    /// Returns one page together with the count of every matching row, so a caller can build a
    /// pager from a single call.
    /// </summary>
    Task<(IReadOnlyList<LogMessage> items, int totalCount)> GetPagedAsync( string location, string placeName, int pageSize, int pageIndex, CancellationToken ct = default);
    /// <summary>
    /// The search only looks inside the session ids it is given and returns the matching ids, not
    /// the messages.
    /// </summary>
    Task<IReadOnlyList<int>> FindSessionIdsByTextAsync( string query, IReadOnlyCollection<int> withinSessionIds, CancellationToken ct = default);
}
