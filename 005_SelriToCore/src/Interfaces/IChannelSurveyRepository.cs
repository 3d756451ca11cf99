/*
 * Stores channel surveys tied to sessions and records their answers. Score and comment writes
 * return a bool and can carry an optional receipt external id. The most recent NPS send is looked
 * up by a hashed contact key.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IChannelSurveyRepository
{
    Task<ChannelSurvey?> GetAsync(int surveyId, CancellationToken ct = default);
    Task<ChannelSurvey?> GetBySessionAsync(int sessionId, CancellationToken ct = default);
    /// <summary>
    /// The bool result reports whether the survey was added.
    /// </summary>
    Task<bool> TryAddAsync(ChannelSurvey survey, CancellationToken ct = default);
    Task DeleteAsync(int surveyId, CancellationToken ct = default);
    Task SetMessageAsync(int surveyId, int messageId, CancellationToken ct = default);
    /// <summary>
    /// Takes an int score, a source string and the caller's time.
    /// </summary>
    Task<bool> TryRecordScoreAsync(int surveyId, int score, string source, DateTime nowUtc, string? receiptExternalId, CancellationToken ct = default);
    Task<bool> TryRecordCommentAsync(int surveyId, string comment, DateTime nowUtc, string? receiptExternalId, CancellationToken ct = default);
    Task<DateTime?> LastNpsSentAsync(string contactKeyHash, CancellationToken ct = default);
    /// <summary>
    /// Reads answered surveys of one kind within a time range, capped at max.
    /// </summary>
    Task<IReadOnlyList<ChannelSurvey>> GetAnsweredAsync(string kind, DateTime fromUtc, DateTime toUtc, int max, CancellationToken ct = default);
}
