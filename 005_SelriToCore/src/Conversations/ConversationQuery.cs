namespace SelriTo.Core.Conversations;

/// <summary>Filters of the conversation list; an empty member leaves its filter off.</summary>
public sealed class ConversationQuery
{
    /// <summary>The sort keys the list accepts; any other key sorts newest first.</summary>
    public static readonly IReadOnlyList<string> Sorts = new[] { "newest", "oldest", "activity", "priority" };

    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    /// <summary>Only conversations this agent handles, is assigned or (with ScopeIncludesMentions) is mentioned in.</summary>
    public string? Participating { get; set; }
    /// <summary>The agent whose own conversations are the only ones visible; null sees all.</summary>
    public string? ParticipantScope { get; set; }
    public bool ScopeIncludesMentions { get; set; }
    public bool OutsideHoursOnly { get; set; }
    /// <summary>A team id, or "none".</summary>
    public string? Team { get; set; }
    /// <summary>A widget site id, or "none".</summary>
    public string? Site { get; set; }
    public int? CompanyId { get; set; }
    public string? AgentId { get; set; }
    public string? DepartmentId { get; set; }
    public string? Customer { get; set; }
    /// <summary>Match Customer against the visitor id exactly instead of by substring.</summary>
    public bool CustomerExact { get; set; }
    public string? Email { get; set; }
    public string? Tag { get; set; }
    /// <summary>An inbox id, "web" or "channels".</summary>
    public string? Inbox { get; set; }
    public string? Status { get; set; }
    public string? Priority { get; set; }
    /// <summary>A login, or "\0unassigned".</summary>
    public string? Assignee { get; set; }
    public string? Sort { get; set; }
    public int MaxResults { get; set; }
}
