namespace SelriTo.Web.Util;

/// <summary>
/// The queue filter set the agent dashboard keeps. Value equality compares
/// every field, so no later field can be forgotten in an equality check.
/// </summary>
public sealed record ViewFilters
{
    public string Status { get; init; }
    public string Priority { get; init; }
    public string Assignee { get; init; }
    public string Label { get; init; }
    public string Inbox { get; init; }
    public string Sort { get; init; }
    /// <summary>
    /// Away defaults to false and has no unset value, unlike the string filters, which stay null
    /// until set.
    /// </summary>
    public bool Away { get; init; }
    /// <summary>Which teams to show - a comma-separated team-id set.</summary>
    public string Team { get; init; }
}
