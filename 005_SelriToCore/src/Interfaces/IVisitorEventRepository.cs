/*
 * Declares storage for visitor events. Events are added in batches, counted or listed per visitor
 * or per contact since a UTC time, and deleted before a cutoff.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IVisitorEventRepository
{
    Task AddAsync(IReadOnlyList<VisitorEvent> events, CancellationToken ct = default);
    Task<int> CountSinceAsync(string visitorId, DateTime sinceUtc, CancellationToken ct = default);
    Task<IReadOnlyList<VisitorEvent>> GetForVisitorAsync(string visitorId, DateTime sinceUtc, int max, CancellationToken ct = default);
    Task<IReadOnlyList<VisitorEvent>> GetForContactAsync(int contactId, DateTime sinceUtc, int max, CancellationToken ct = default);
    /// <summary>
    /// Returns the number of deleted events.
    /// </summary>
    Task<int> DeleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default);
}
