using SelriTo.Core.Contacts;

namespace SelriTo.Web.Util;

/// <summary>
/// The JSON shape of the activity timeline, written once so the session and
/// contact cards stay in step.
///
/// <para>
/// Notes, surveys and ratings carry their full <c>Text</c>; every other event
/// shows its detail line, capped at 300 characters.
/// </para>
/// </summary>
public static class TimelineView
{
    public static object Page(TimelinePage page) => new
    {
        items        = page.Items.Select(Item),
        nextBefore   = page.NextBefore == null ? null : ActivityTimeline.FormatCursor(page.NextBefore.Value),
        // The type groups the page may be filtered by (the `type` values the route accepts).
        groups       = ActivityTimeline.Groups.Keys,
    };

    public static object Item(TimelineItem i) => new
    {
        kind = i.Kind,
        at = DateTime.SpecifyKind(i.At, DateTimeKind.Utc),
        title = ActivityTimeline.Title(i),
        contactId = i.ContactId,
        contactName = i.ContactName,
        sessionId = i.SessionId,
        channel = i.Channel,
        score = i.Score,
        subtype = i.Subtype,
        text = i.Kind is "note" or "survey" or "rating"
            ? i.Text
            : ActivityTimeline.Detail(i) is { Length: > 300 } cut
                ? cut[..300] + "..."
                : ActivityTimeline.Detail(i),
        actor = i.Actor,
        messageCount = i.MessageCount,
    };
}
