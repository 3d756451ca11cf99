namespace SelriTo.Core.Portal.LiveSupport;

/// <summary>
/// A visitor known to the agent channel: browsing (VISIT), invited (SERVERINVITE), queued (WAIT),
/// accepted (GOSERVICE) or chatting (SERVICE), with the page and form details the chat starts from.
/// </summary>
public sealed class SupportCustomerItem
{
    public SupportCustomerItem(ChatIdentity identity)
    {
        Identity = identity;
        DisplayName = identity.DisplayName;
        BeginTime = ActiveTime = DateTime.UtcNow;
    }

    public ChatIdentity Identity { get; }
    public string DisplayName { get; set; }
    public string Status { get; set; } = "VISIT";
    public DateTime BeginTime { get; set; }
    /// <summary>The last ping from the visitor.</summary>
    public DateTime ActiveTime { get; set; }

    public string? Department { get; set; }
    /// <summary>The agents the department routes to; null or empty lets anyone take the chat.</summary>
    public HashSet<string>? DepartmentAgentIds { get; set; }
    public string? Question { get; set; }
    public string? Email { get; set; }
    public string? CustomData { get; set; }
    public string? Culture { get; set; }
    public string? Browser { get; set; }
    public string? Platform { get; set; }
    public string? Url { get; set; }
    public string? Referrer { get; set; }
    public string? PageTitle { get; set; }
    public string? ProductName { get; set; }
    public string? ProductKey { get; set; }
    public string? ContextData { get; set; }
    public string? UserAgent { get; set; }
    public string? ScreenSize { get; set; }
    /// <summary>The verified visitor identity claim (JSON), kept on the conversation.</summary>
    public string? OAuthInfo { get; set; }

    public string? InviteMessage { get; set; }
    public string? InvitedBy { get; set; }
    /// <summary>The agent who accepted the chat.</summary>
    public string? RoutingAgentId { get; set; }
    /// <summary>The conversation of this chat, once it has one.</summary>
    public string? SessionId { get; set; }
    /// <summary>An earlier web conversation this chat continues.</summary>
    public int? ResumeSessionId { get; set; }
    public int? SiteId { get; set; }
    public int? SiteTeamId { get; set; }

    /// <summary>What a bot said with the visitor before the hand-off; written into the conversation when it starts.</summary>
    public List<BotTranscriptEntry>? BotTranscript { get; set; }
    /// <summary>What a bot flow collected (labels, attributes, department, team); applied when the conversation opens.</summary>
    public BotFlows.BotFlowHandoffData? BotFlowHandoff { get; set; }

    /// <summary>Identifies this wait to agents until a conversation exists.</summary>
    internal string QueueKey { get; set; } = Guid.NewGuid().ToString("N");
}

/// <summary>One line of a bot conversation carried into the live chat: user, assistant, system or note.</summary>
public sealed class BotTranscriptEntry
{
    public string Role { get; set; } = "user";
    public string Content { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
