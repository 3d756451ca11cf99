using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SelriTo.Core.BotFlows;

/// <summary>The kinds of step a flow is built from. Handoff and end stop the flow.</summary>
public static class BotFlowNodeTypes
{
    public const string Start = "start", Message = "message", Buttons = "buttons", Input = "input",
        Condition = "condition", Set = "set", Ai = "ai", Action = "action", Handoff = "handoff", End = "end";

    public static readonly IReadOnlyList<string> All = [Start, Message, Buttons, Input, Condition, Set, Ai, Action, Handoff, End];

    public static bool IsTerminal(string? type) => type is Handoff or End;

    /// <summary>Steps that stop and wait for the visitor.</summary>
    public static bool Waits(string? type) => type is Buttons or Input or Ai;
}

/// <summary>What an input step accepts.</summary>
public static class BotFlowInputTypes
{
    public static readonly IReadOnlyList<string> All = ["text", "email", "phone", "number"];
}

/// <summary>What a "set" step can put on the conversation at handoff.</summary>
public static class BotFlowFields
{
    public static readonly IReadOnlyList<string> Attributes = ["labels", "department", "team", "attributes"];
}

/// <summary>Names a flow can refer to: the visitor's built-in values, variables and attribute keys.</summary>
public static class BotFlowNames
{
    /// <summary>Values every run knows about the visitor, usable as {name} in texts and in conditions.</summary>
    public static readonly IReadOnlyList<string> BuiltIn =
        ["name", "page", "country", "language", "department", "returning", "cart.value", "cart.items"];

    /// <summary>Condition operators.</summary>
    public static readonly IReadOnlyList<string> Operators =
        ["equals", "not_equals", "contains", "exists", "not_exists", "gt", "lt"];

    private static readonly Regex Variable = new("^[a-z][a-z0-9_]{0,39}$", RegexOptions.CultureInvariant);
    private static readonly Regex NodeId = new("^[A-Za-z0-9_-]{1,40}$", RegexOptions.CultureInvariant);

    public static bool IsVariable(string? name) => name != null && Variable.IsMatch(name) && !BuiltIn.Contains(name);
    public static bool IsAttributeKey(string? key) => key != null && Variable.IsMatch(key);
    public static bool IsNodeId(string? id) => id != null && NodeId.IsMatch(id);
}

/// <summary>A button of a buttons step.</summary>
public sealed class BotFlowOption
{
    public string Label { get; set; } = "";
    public string? Value { get; set; }
    public string? Next { get; set; }
}

/// <summary>One branch of a condition step: <c>field operator value</c> leads to Next.</summary>
public sealed class BotFlowRule
{
    public string Field { get; set; } = "";
    public string Operator { get; set; } = "equals";
    public string? Value { get; set; }
    public string? Next { get; set; }
}

/// <summary>One step of a flow. Which members matter depends on <see cref="Type"/>.</summary>
public sealed class BotFlowNode
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>What the bot says (message, question, prompt, handoff or closing text).</summary>
    public string? Text { get; set; }
    /// <summary>The step after this one (for a condition: when no rule matches).</summary>
    public string? Next { get; set; }
    /// <summary>Where to go when an input is refused three times, an AI asks for a human or an action fails; else a handoff.</summary>
    public string? Fallback { get; set; }
    /// <summary>Where an input, a button choice or an action result is kept.</summary>
    public string? Variable { get; set; }
    public string? InputType { get; set; }
    /// <summary>Said when an input is refused.</summary>
    public string? Error { get; set; }
    public List<BotFlowOption>? Options { get; set; }
    public List<BotFlowRule>? Rules { get; set; }
    public List<string>? Labels { get; set; }
    public Dictionary<string, string>? Attributes { get; set; }
    public int? DepartmentId { get; set; }
    public int? TeamId { get; set; }
    /// <summary>The AI tool an action step runs, with its arguments (texts may hold {variables}).</summary>
    public string? Action { get; set; }
    public Dictionary<string, string>? Arguments { get; set; }
    /// <summary>Position in the designer.</summary>
    public double? X { get; set; }
    public double? Y { get; set; }
}

/// <summary>A flow: its steps and the bot's display name. Parsed from, and stored as, JSON.</summary>
public sealed class BotFlowGraph
{
    /// <summary>The most steps <see cref="Parse"/> reads; the validator allows fewer.</summary>
    public const int ParseLimit = 200;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string? BotName { get; set; }
    public List<BotFlowNode> Nodes { get; set; } = new();

    public BotFlowNode? Find(string? id) => id == null ? null : Nodes.FirstOrDefault(n => n.Id == id);

    /// <summary>The start step (the first one when there are several).</summary>
    [JsonIgnore] public BotFlowNode? StartNode => Nodes.FirstOrDefault(n => n.Type == BotFlowNodeTypes.Start);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Reads a graph, trimming names and lower-casing types. Null, with <paramref name="error"/> set, when
    /// the text is not a graph object at all; problems inside a readable graph are the validator's.
    /// </summary>
    public static BotFlowGraph? Parse(string? json, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(json)) { error = "The flow has no graph."; return null; }
        BotFlowGraph? graph;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) { error = "The graph must be a JSON object."; return null; }
            graph = doc.RootElement.Deserialize<BotFlowGraph>(Json);
        }
        catch (JsonException ex)
        {
            error = "The graph is not valid: " + ex.Message;
            return null;
        }
        if (graph == null) { error = "The graph must be a JSON object."; return null; }
        graph.Nodes = (graph.Nodes ?? new()).Where(n => n != null).ToList();
        if (graph.Nodes.Count > ParseLimit) { error = $"A flow has at most {ParseLimit} steps."; return null; }
        graph.BotName = string.IsNullOrWhiteSpace(graph.BotName) ? null : graph.BotName.Trim();
        foreach (var n in graph.Nodes)
        {
            n.Id = (n.Id ?? "").Trim();
            n.Type = (n.Type ?? "").Trim().ToLowerInvariant();
            n.Next = Blank(n.Next);
            n.Fallback = Blank(n.Fallback);
            n.Variable = Blank(n.Variable);
            n.InputType = Blank(n.InputType)?.ToLowerInvariant();
            n.Action = Blank(n.Action);
            n.Options = n.Options?.Where(o => o != null).ToList();
            n.Rules = n.Rules?.Where(r => r != null).ToList();
            foreach (var o in n.Options ?? new()) { o.Label = (o.Label ?? "").Trim(); o.Next = Blank(o.Next); }
            foreach (var r in n.Rules ?? new())
            {
                r.Field = (r.Field ?? "").Trim();
                r.Operator = (r.Operator ?? "equals").Trim().ToLowerInvariant();
                r.Next = Blank(r.Next);
            }
            n.Labels = n.Labels?.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).ToList();
        }
        return graph;
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>The skeleton a new flow starts from: start, a greeting, then a handoff to the team.</summary>
    public static BotFlowGraph Starter() => new()
    {
        Nodes =
        [
            new BotFlowNode { Id = "start", Type = BotFlowNodeTypes.Start, Next = "welcome", X = 0, Y = 0 },
            new BotFlowNode { Id = "welcome", Type = BotFlowNodeTypes.Message, Text = "Hi! How can we help you today?", Next = "handoff", X = 0, Y = 120 },
            new BotFlowNode { Id = "handoff", Type = BotFlowNodeTypes.Handoff, Text = "Let me connect you with our team.", X = 0, Y = 240 },
        ],
    };
}
