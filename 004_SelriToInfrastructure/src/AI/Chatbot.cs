using SelriTo.Core.AI;

namespace SelriTo.Infrastructure.AI;

/// <summary>In-memory state for one bot conversation (one chat session).</summary>
internal class ChatbotConversation
{
    /// <summary>
    /// Full message list for this session, kept in memory only, so it is lost when the process
    /// ends.
    /// </summary>
    public List<ChatbotMessage> History { get; set; } = [];
    public int MessageCount { get; set; }
    public int ToolCallsUsed { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
    public string VisitorId { get; set; } = "";
    public string VisitorName { get; set; } = "";
    public string Feature { get; set; } = "bot";
    public List<string> ActionNotes { get; } = [];
    /// <summary>
    /// Tool calls made during the most recent turn only; ToolCallsUsed is the running total across
    /// the session.
    /// </summary>
    public int LastTurnToolCalls { get; set; }
    /// <summary>
    /// An action result from the last turn that has not been resolved yet, or null when nothing is
    /// pending.
    /// </summary>
    public AiToolResult? LastTurnPending { get; set; }
    public string? LastGapQuestion { get; set; }
}

/// <summary>Outcome of one bot turn: what to show the visitor and what the bot decided to do.</summary>
public class ChatbotFlowResult
{
    public string Message { get; set; } = "";
    public ChatbotAction Action { get; set; }
    public string? HandoffReason { get; set; }
    public List<KnowledgeCitation> Citations { get; set; } = [];
    public List<KnowledgeHit> Retrieved { get; set; } = [];
    public string? GapQuestion { get; set; }
    public string? GapReason { get; set; }
    public PendingActionInfo? PendingAction { get; set; }
}

/// <summary>A source shown under a bot answer.</summary>
public sealed record KnowledgeCitation(string Source, string Title, string? Url);
