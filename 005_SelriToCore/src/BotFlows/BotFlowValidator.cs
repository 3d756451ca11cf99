/*
 * Checks a parsed flow graph against structural rules and against what the server offers
 * (departments, teams, labels, actions, plan features), and collects every problem instead of
 * stopping at the first. Validate first gathers the valid, unique step ids, because every link
 * check looks its target up in that set. A second pass checks each step by its type through the
 * local Link and CheckVariable helpers. A breadth-first walk from the start step over Targets then
 * flags steps that nothing leads to, and an empty result means the flow passed.
 */
namespace SelriTo.Core.BotFlows;

/// <summary>One problem in a flow: the step it is on (null for the flow as a whole), a stable code and a message.</summary>
public sealed record BotFlowIssue(string? NodeId, string Code, string Message);

/// <summary>What exists on this server for a flow to point at, and which paid step kinds it may use.</summary>
public sealed class BotFlowReferences
{
    /// <summary>
    /// The defaults are empty sets, so any department, team, label or action a flow names is
    /// reported as unknown unless the caller fills these in.
    /// </summary>
    public IReadOnlySet<int> Departments { get; init; } = new HashSet<int>();
    public IReadOnlySet<int> Teams { get; init; } = new HashSet<int>();
    public IReadOnlySet<string> Labels { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlySet<string> Actions { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Both flags default to false, so ai and action steps raise requires_premium unless the caller
    /// sets them.
    /// </summary>
    public bool AiAssistantAllowed { get; init; }
    public bool AiActionsAllowed { get; init; }
}

/// <summary>Finds every problem that would stop a flow from running as drawn. A flow with any issue is not published.</summary>
public static class BotFlowValidator
{
    /// <summary>
    /// This is lower than BotFlowGraph.ParseLimit (200), so a graph of 150 steps parses but gets
    /// too_many_nodes here.
    /// </summary>
    public const int MaxNodes = 100;
    public const int MaxText = 2000;

    public static IReadOnlyList<BotFlowIssue> Validate(BotFlowGraph graph, BotFlowReferences refs)
    {
        var issues = new List<BotFlowIssue>();
        void Add(string? node, string code, string message) => issues.Add(new BotFlowIssue(node, code, message));

        if (graph.Nodes.Count > MaxNodes) Add(null, "too_many_nodes", $"A flow has at most {MaxNodes} steps.");
        // For a null BotName, the lifted comparison null > 60 is false, so no issue is added.
        if (graph.BotName?.Length > 60) Add(null, "bot_name", "The bot's name is at most 60 characters.");
        // The comparison is exact, which relies on Parse having lower-cased the types.
        var starts = graph.Nodes.Count(n => n.Type == BotFlowNodeTypes.Start);
        if (starts == 0) Add(null, "no_start", "The flow needs a start step.");
        else if (starts > 1) Add(null, "many_starts", "The flow has more than one start step.");

        // The set holds only well-formed ids, each once. A link to a step whose own id is
        // malformed is therefore reported as broken_link.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in graph.Nodes)
        {
            // The first holder of an id is accepted and each later one gets duplicate_id. A
            // malformed id gets bad_id every time and never duplicate_id.
            if (!BotFlowNames.IsNodeId(n.Id)) Add(n.Id, "bad_id", $"Step id '{n.Id}' must be 1-40 letters, digits, - or _.");
            else if (!ids.Add(n.Id)) Add(n.Id, "duplicate_id", $"Two steps share the id '{n.Id}'.");
        }

        // A null target is an issue only when required. Otherwise the target must exist, and it
        // may equal the step's own id only for buttons, input and ai steps, which pause for the
        // visitor. For example, an input whose fallback is itself passes, but a message whose Next
        // is itself gets self_link.
        void Link(BotFlowNode n, string? target, string what, bool required)
        {
            if (target == null) { if (required) Add(n.Id, "missing_link", $"Connect the {what} of this step."); }
            else if (!ids.Contains(target)) Add(n.Id, "broken_link", $"The {what} points at a step that does not exist ('{target}').");
            else if (target == n.Id && !BotFlowNodeTypes.Waits(n.Type)) Add(n.Id, "self_link", "A step that does not wait cannot lead to itself.");
        }

        foreach (var n in graph.Nodes)
        {
            // The text limit applies to every type, handoff and end included.
            if (n.Text?.Length > MaxText) Add(n.Id, "text_too_long", $"Texts are at most {MaxText} characters.");
            switch (n.Type)
            {
                case BotFlowNodeTypes.Start:
                    Link(n, n.Next, "next step", true);
                    break;
                case BotFlowNodeTypes.Message:
                    if (string.IsNullOrWhiteSpace(n.Text)) Add(n.Id, "missing_text", "A message step needs text.");
                    Link(n, n.Next, "next step", true);
                    break;
                case BotFlowNodeTypes.Buttons:
                    if (string.IsNullOrWhiteSpace(n.Text)) Add(n.Id, "missing_text", "A buttons step needs a question.");
                    if (n.Options is not { Count: > 0 }) Add(n.Id, "no_options", "Add at least one button.");
                    else if (n.Options.Count > 10) Add(n.Id, "too_many_options", "At most 10 buttons.");
                    foreach (var o in n.Options ?? new())
                    {
                        // Parse trims labels, so a label of only spaces becomes "" and fails here.
                        // Each bad button adds its own issue, so three blank buttons give three
                        // identical messages.
                        if (o.Label.Length is 0 or > 40) Add(n.Id, "option_label", "Every button needs a label of 1-40 characters.");
                        Link(n, o.Next, $"button '{o.Label}'", true);
                    }
                    // For buttons the variable is optional and is checked only when it is given.
                    CheckVariable(n, false);
                    Link(n, n.Fallback, "fallback", false);
                    break;
                case BotFlowNodeTypes.Input:
                    if (string.IsNullOrWhiteSpace(n.Text)) Add(n.Id, "missing_text", "An input step needs a question.");
                    // A missing input type is accepted. Parse has already lower-cased it.
                    if (n.InputType != null && !BotFlowInputTypes.All.Contains(n.InputType))
                        Add(n.Id, "input_type", $"The input type must be one of {string.Join(", ", BotFlowInputTypes.All)}.");
                    CheckVariable(n, true);
                    Link(n, n.Next, "next step", true);
                    Link(n, n.Fallback, "fallback", false);
                    break;
                case BotFlowNodeTypes.Condition:
                    if (n.Rules is not { Count: > 0 }) Add(n.Id, "no_rules", "Add at least one rule.");
                    foreach (var r in n.Rules ?? new())
                    {
                        // IsVariable rejects built-in names, so both tests are needed for a field
                        // to be either kind.
                        if (!BotFlowNames.BuiltIn.Contains(r.Field) && !BotFlowNames.IsVariable(r.Field))
                            Add(n.Id, "rule_field", $"'{r.Field}' is neither a visitor value nor a variable.");
                        if (!BotFlowNames.Operators.Contains(r.Operator))
                            Add(n.Id, "rule_operator", $"The operator must be one of {string.Join(", ", BotFlowNames.Operators)}.");
                        Link(n, r.Next, "rule's step", true);
                    }
                    Link(n, n.Next, "otherwise step", true);
                    break;
                case BotFlowNodeTypes.Set:
                    if (n.Labels is { Count: > 20 } || n.Attributes is { Count: > 20 }) Add(n.Id, "too_many", "At most 20 labels and 20 attributes.");
                    foreach (var l in n.Labels ?? new())
                        if (!refs.Labels.Contains(l)) Add(n.Id, "unknown_label", $"No label is called '{l}'.");
                    foreach (var key in n.Attributes?.Keys ?? Enumerable.Empty<string>())
                        if (!BotFlowNames.IsAttributeKey(key)) Add(n.Id, "attribute_key", $"'{key}' is not a valid attribute key.");
                    // A department or team id is checked only when it is set.
                    if (n.DepartmentId is { } d && !refs.Departments.Contains(d)) Add(n.Id, "unknown_department", $"Department #{d} does not exist.");
                    if (n.TeamId is { } t && !refs.Teams.Contains(t)) Add(n.Id, "unknown_team", $"Team #{t} does not exist.");
                    Link(n, n.Next, "next step", true);
                    break;
                case BotFlowNodeTypes.Ai:
                    if (!refs.AiAssistantAllowed)
                        Add(n.Id, "requires_premium", "AI answer steps need the AI assistant, which this plan does not include.");
                    // An AI step may have neither link.
                    Link(n, n.Next, "next step", false);
                    Link(n, n.Fallback, "fallback", false);
                    break;
                case BotFlowNodeTypes.Action:
                    if (!refs.AiActionsAllowed)
                        Add(n.Id, "requires_premium", "Action steps need AI actions (ai_actions), which this plan does not include.");
                    if (n.Action == null) Add(n.Id, "missing_action", "Choose the action to run.");
                    else if (!refs.Actions.Contains(n.Action)) Add(n.Id, "unknown_action", $"No enabled action is called '{n.Action}'.");
                    // An action's variable is optional, but when given it must be a valid variable
                    // name.
                    if (n.Variable != null) CheckVariable(n, true);
                    Link(n, n.Next, "next step", true);
                    Link(n, n.Fallback, "fallback", false);
                    break;
                case BotFlowNodeTypes.Handoff:
                    // A handoff has no outgoing links, so only its department is checked.
                    if (n.DepartmentId is { } hd && !refs.Departments.Contains(hd)) Add(n.Id, "unknown_department", $"Department #{hd} does not exist.");
                    break;
                case BotFlowNodeTypes.End:
                    break;
                default:
                    Add(n.Id, "unknown_type", $"'{n.Type}' is not a step type.");
                    break;
            }
        }

        // This is a local function, so the switch above can call it before this point in the
        // source.
        void CheckVariable(BotFlowNode n, bool required)
        {
            // An empty name was already turned into null by Parse, so it counts as missing here.
            if (n.Variable == null) { if (required) Add(n.Id, "missing_variable", "Name the variable the answer is kept in."); }
            else if (!BotFlowNames.IsVariable(n.Variable))
                Add(n.Id, "bad_variable", $"'{n.Variable}' must be lower-case letters, digits and _ (and not a built-in name).");
        }

        // Steps nothing leads to never run.
        if (graph.StartNode is { } start && issues.All(i => i.Code != "duplicate_id"))
        {
            // The walk is skipped when there is no start step, or when ids repeat, because Find
            // returns only the first step with an id. With several starts, StartNode picks the
            // first. A target that Find cannot resolve is skipped, and seen.Add keeps each step
            // from being queued twice.
            var seen = new HashSet<string>(StringComparer.Ordinal) { start.Id };
            var queue = new Queue<BotFlowNode>([start]);
            while (queue.Count > 0)
                foreach (var target in Targets(queue.Dequeue()))
                    if (graph.Find(target) is { } next && seen.Add(next.Id)) queue.Enqueue(next);
            // Start steps are left out, so a second start step gets only many_starts and not
            // unreachable as well.
            foreach (var n in graph.Nodes.Where(n => n.Type != BotFlowNodeTypes.Start && !seen.Contains(n.Id)))
                Add(n.Id, "unreachable", "No step leads here.");
        }
        // Issues come back in the order they were found: flow-wide checks, then id checks, then
        // checks per step, then reachability.
        return issues;
    }

    /// <summary>Every step a node can lead to.</summary>
    public static IEnumerable<string> Targets(BotFlowNode n)
    {
        // Links come out in this order: Next, Fallback, then each button, then each rule. A target
        // reached by several links is yielded once for each link.
        if (n.Next != null) yield return n.Next;
        if (n.Fallback != null) yield return n.Fallback;
        foreach (var o in n.Options ?? new()) if (o.Next != null) yield return o.Next;
        foreach (var r in n.Rules ?? new()) if (r.Next != null) yield return r.Next;
    }
}
