namespace SelriTo.Core.Contacts;

/// <summary>One page request of a contact's or a company's activity timeline.</summary>
public sealed class TimelineQuery
{
    public int? ContactId { get; init; }
    public int? CompanyId { get; init; }
    public int Take { get; init; } = 30;
    /// <summary>Only items older than this cursor.</summary>
    public DateTime? Before { get; init; }
    /// <summary>Only conversations this agent took part in; null does not narrow.</summary>
    public string? Participant { get; init; }
    public IReadOnlyCollection<string> Kinds { get; init; } = Array.Empty<string>();
    public bool IncludeChanges { get; init; }
}

/// <summary>One event of the timeline.</summary>
public sealed record TimelineItem
{
    public string Kind { get; init; } = "";
    public DateTime At { get; init; }
    public int? ContactId { get; init; }
    public int? SessionId { get; init; }
    public string? Channel { get; init; }
    public string? Text { get; init; }
    public string? Actor { get; init; }
    /// <summary>The id of the row behind the item; it breaks ties between items of one instant.</summary>
    public long RefId { get; init; }
    public int? Score { get; init; }
    public string? Subtype { get; init; }
    public int? MessageCount { get; init; }
    public string? ContactName { get; init; }
}

public sealed record TimelinePage(IReadOnlyList<TimelineItem> Items, DateTime? NextBefore);
