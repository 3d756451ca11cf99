using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using System.Collections.Concurrent;

namespace SelriTo.Core.Interfaces;

public interface IActivityTimelineRepository
{
    Task<TimelinePage> GetAsync(TimelineQuery q, CancellationToken ct = default);
}
