/*
 * Declares one query that returns a TimelinePage for a TimelineQuery.
 */
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IActivityTimelineRepository
{
    Task<TimelinePage> GetAsync(TimelineQuery q, CancellationToken ct = default);
}
