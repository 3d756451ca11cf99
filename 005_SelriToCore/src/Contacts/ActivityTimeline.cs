namespace SelriTo.Core.Contacts;

/// <summary>Rules of the activity timeline shared by the repository and the API.</summary>
public static partial class ActivityTimeline
{
    /// <summary>
    /// Merges streams that are each ordered newest first into one page of at most take items,
    /// newest first, ties broken by RefId. NextBefore is the time of the last item when more remain.
    /// </summary>
    public static (IReadOnlyList<TimelineItem> Items, DateTime? NextBefore) Merge(
        IEnumerable<IReadOnlyList<TimelineItem>> streams, int take)
    {
        var all = streams.SelectMany(s => s)
            .OrderByDescending(i => i.At).ThenByDescending(i => i.RefId)
            .ToList();
        var page = all.Take(take).ToList();
        return (page, all.Count > take && page.Count > 0 ? page[^1].At : null);
    }
}
