/*
 * Stores commerce triggers and tracks offers made to each visitor. It also keeps a pool of codes
 * per trigger that can be loaded, counted, cleared and issued to a visitor.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface ICommerceTriggerRepository
{
    Task<IReadOnlyList<CommerceTrigger>> GetAllAsync(CancellationToken ct = default);
    Task<CommerceTrigger?> GetAsync(int triggerId, CancellationToken ct = default);
    Task<IReadOnlyList<CommerceTrigger>> GetEnabledAsync(CancellationToken ct = default);
    Task<CommerceTrigger> SaveAsync(CommerceTrigger trigger, CancellationToken ct = default);
    Task DeleteAsync(int triggerId, CancellationToken ct = default);
    /// <summary>
    /// Maps trigger id to the last time that trigger was shown to the visitor.
    /// </summary>
    Task<IReadOnlyDictionary<int, DateTime>> GetLastShownAsync(string visitorId, CancellationToken ct = default);
    Task MarkOpenedAsync(int triggerId, string visitorId, DateTime now, CancellationToken ct = default);
    /// <summary>
    /// Takes a once-per-visitor flag and a not-shown-since time along with the current time. The
    /// bool result tells whether the offer was recorded.
    /// </summary>
    Task<bool> TryRecordOfferAsync(int triggerId, string visitorId, bool oncePerVisitor, DateTime notShownSinceUtc, DateTime nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Loads codes from any enumerable and returns an int count.
    /// </summary>
    Task<int> AddCodesAsync(int triggerId, IEnumerable<string> codes, CancellationToken ct = default);
    Task<int> DeleteUnissuedCodesAsync(int triggerId, CancellationToken ct = default);
    Task<int> CountCodesAsync(int triggerId, CancellationToken ct = default);
    Task<IReadOnlyList<CommerceTriggerStats>> GetStatsAsync(CancellationToken ct = default);
    /// <summary>
    /// The string result is nullable, so callers must handle getting no code back.
    /// </summary>
    Task<string?> IssueCodeAsync(int triggerId, string visitorId, DateTime nowUtc, CancellationToken ct = default);
}
