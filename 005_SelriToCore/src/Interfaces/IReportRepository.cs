/*
 * Declares the read and record calls behind reports: sessions and SLA breaches in a UTC range,
 * counts of one conversation attribute's values, live inbox counts and bot conversations. It also
 * records bot turns and bot feedback per visitor.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IReportRepository
{
    /// <summary>
    /// The from and to times and the max row count all come from the caller.
    /// </summary>
    Task<IReadOnlyList<ReportSessionRow>> GetSessionsAsync( DateTime fromUtc, DateTime toUtc, int max, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, int>> CountConversationAttributeAsync( string key, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
    /// <summary>
    /// The idle span and the current time are supplied by the caller, not read from a clock inside
    /// the store.
    /// </summary>
    Task RecordBotTurnAsync( string visitorId, bool handedOff, string? reason, DateTime nowUtc, TimeSpan idle, CancellationToken ct = default);
    /// <summary>
    /// The feedback window is passed in on each call, and the bool result reports the outcome.
    /// </summary>
    Task<bool> RecordBotFeedbackAsync( string visitorId, string kind, DateTime nowUtc, TimeSpan window, CancellationToken ct = default);
    Task<LiveInboxCounts> GetLiveCountsAsync( DateTime resolvedSinceUtc, CancellationToken ct = default);
    Task<IReadOnlyList<SlaBreachReportRow>> GetSlaBreachesAsync( DateTime fromUtc, DateTime toUtc, int max, CancellationToken ct = default);
    Task<IReadOnlyList<BotConversation>> GetBotConversationsAsync( DateTime fromUtc, DateTime toUtc, int max, CancellationToken ct = default);
}
