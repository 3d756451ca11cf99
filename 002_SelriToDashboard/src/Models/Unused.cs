using System.Text.Json;

namespace SelriTo.Dashboard.Models;

// Answers the Api classes return but no screen reads a member of yet.

public sealed class AgentBotsInfo { }
public sealed class AgentBotCredentials { }
public sealed class AccessTokenInfo { }
public sealed class CreatedAccessToken { }
public sealed class BotFlowSummary { }
public sealed class BotFlowRefs { }
public sealed class BotFlowDetail { }
public sealed class BotFlowVersionInfo { }
public sealed class BotFlowStatsInfo { }
public sealed class BotFlowIssueInfo { }
public sealed class SimVisitorInfo { }
public sealed class SimResult { }

public sealed class BotFlowIssueList
{
    public List<BotFlowIssueInfo> Issues { get; set; } = new();
}

public sealed class BotFlowPublishInfo
{
    public int? Version { get; set; }
}

/// <summary>A bot flow's graph (nodes and edges) as the builder edits it.</summary>
public sealed class FlowGraph
{
    public JsonElement Graph { get; set; }

    /// <summary>The graph as the JSON the bot-flows endpoints take.</summary>
    public JsonElement ToElement() => Graph;
}
