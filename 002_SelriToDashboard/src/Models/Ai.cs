/*
 * JSON shapes for the dashboard's AI screens: copilot status and replies, FAQ suggestions and
 * generation counts, content-gap clusters, usage reports, bot audience and chatbot settings, AI
 * tools and AI action runs. Settable properties let the serializer fill each class.
 * JsonPropertyName ties renamed properties to the server's field names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

public sealed class CopilotStatus
{
    public bool Configured { get; set; }
}

public sealed class FaqSuggestionInfo
{
    public int Id { get; set; }
    public string Question { get; set; } = "";
    public string Answer { get; set; } = "";
    public string Status { get; set; } = "";
    public string Source { get; set; } = "";
    public int Occurrences { get; set; }
    public List<int> SessionIds { get; set; } = new();
    public int? ArticleId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class FaqGenerateResult
{
    public int ConversationsRead { get; set; }
    public int Proposed { get; set; }
    public int SkippedDuplicates { get; set; }
    public int Failed { get; set; }
}

public sealed class ContentGapReport
{
    /// <summary>
    /// Reads the server's total field.
    /// </summary>
    [JsonPropertyName("total")] public int Questions { get; set; }
    public List<ContentGapCluster> Clusters { get; set; } = new();
    /// <summary>
    /// Reads byReason, which holds a count per reason key, as each cluster's Reasons does.
    /// </summary>
    [JsonPropertyName("byReason")] public Dictionary<string, int> Reasons { get; set; } = new();
}

public sealed class ContentGapCluster
{
    public List<int> Ids { get; set; } = new();
    public string Label { get; set; } = "";
    public int Count { get; set; }
    public DateTime LastAskedAt { get; set; }
    public Dictionary<string, int> Reasons { get; set; } = new();
    public List<string> Examples { get; set; } = new();
    /// <summary>
    /// Reads faqSuggestionId, which is null when the server sends none and otherwise holds the
    /// suggestion id the server reported.
    /// </summary>
    [JsonPropertyName("faqSuggestionId")] public int? Drafted { get; set; }
}

public sealed class AiUsageReport
{
    public string? Provider { get; set; }
    public AiUsageTotals Totals { get; set; } = new();
    public List<AiUsageFeature> ByFeature { get; set; } = new();
    /// <summary>
    /// Reads the server's rows field, where each row carries a day, a feature and a provider with
    /// its call, failure and token counts.
    /// </summary>
    [JsonPropertyName("rows")] public List<AiUsageDay> Days { get; set; } = new();
}

public sealed class AiUsageTotals
{
    /// <summary>
    /// Counts are long, so large token totals don't overflow an int.
    /// </summary>
    public long Calls { get; set; }
    public long Failures { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
}

public sealed class AiUsageFeature
{
    public string Feature { get; set; } = "";
    public long Calls { get; set; }
    public long Failures { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
}

public sealed class AiUsageDay
{
    public string Day { get; set; } = "";
    public string Feature { get; set; } = "";
    public string? Provider { get; set; }
    public long Calls { get; set; }
    public long Failures { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
}

public sealed class BotAudienceInfo
{
    /// <summary>
    /// Starts as no_agents, which is what the class holds when the server leaves the mode out.
    /// </summary>
    public string Mode { get; set; } = "no_agents";
    public List<string> Pages { get; set; } = new();
    public List<string> Departments { get; set; } = new();
}

/// <summary>The chatbot settings form (the Chatbot.* settings).</summary>
public sealed class ChatbotConfigModel
{
    public bool Enabled { get; set; }
    public string Provider { get; set; } = "";
    /// <summary>
    /// Nullable, so the form can hold no key or endpoint.
    /// </summary>
    public string? ApiKey { get; set; }
    public string? ApiEndpoint { get; set; }
    public string Model { get; set; } = "";
    /// <summary>
    /// Temperature is a float and MaxTokens an int, bound as the server sends them.
    /// </summary>
    public float Temperature { get; set; }
    public int MaxTokens { get; set; }
    public string SystemPrompt { get; set; } = "";
}

public sealed class AiToolInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// The schema arrives as a string and Parameters as a raw JsonElement, which stays null when
    /// the field is absent.
    /// </summary>
    public string? ParametersSchema { get; set; }
    public JsonElement? Parameters { get; set; }
    public string ResponseFields { get; set; } = "";
    public string ApprovalMode { get; set; } = "";
    public bool IsWrite { get; set; }
    public int MaxCallsPerDay { get; set; }
    /// <summary>
    /// Defaults to GET when the server sends no method.
    /// </summary>
    public string Method { get; set; } = "GET";
    public string UrlTemplate { get; set; } = "";
    /// <summary>
    /// Maps header names to values and is empty by default.
    /// </summary>
    public Dictionary<string, string> Headers { get; set; } = new();
    public int TimeoutSeconds { get; set; }
    public bool Enabled { get; set; }
}

public sealed class AiToolCallInfo
{
}

public sealed class AiToolTestResult
{
}

public sealed class AiActionRunList
{
    public List<AiActionRunInfo> Runs { get; set; } = new();
}

public sealed class AiActionRunInfo
{
    public int Id { get; set; }
    /// <summary>
    /// Reads the server's approval field, and Inputs below reads arguments as a raw string.
    /// </summary>
    [JsonPropertyName("approval")] public string Mode { get; set; } = "";
    public string ToolName { get; set; } = "";
    public string? VisitorName { get; set; }
    [JsonPropertyName("arguments")] public string? Inputs { get; set; }
    public string? Result { get; set; }
    public bool IsError { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}


public sealed class CopilotComposeResult
{
    public string Text { get; set; } = "";
}

public sealed class CopilotSummary
{
}

public sealed class CopilotLanguageInfo
{
    /// <summary>
    /// Both are null when the server sends no language.
    /// </summary>
    public string? Language { get; set; }
    public string? Name { get; set; }
}
