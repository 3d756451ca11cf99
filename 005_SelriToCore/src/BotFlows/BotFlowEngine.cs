/*
 * Runs a visitor chat through a flow graph of typed steps, one turn per call. NewState points a
 * run at the start step, and StartAsync walks from the saved or start step until a step waits for
 * the visitor, an action waits for a decision, or the flow hands off or ends. ContinueAsync feeds
 * the visitor's reply to the waiting step, and PollAsync re-checks a pending action. Every call
 * mutates the shared BotFlowRunState and returns a BotFlowStep holding the messages and the step
 * ids it produced. AI answers and tool actions go through IBotFlowEffects. Placeholders in step
 * texts are filled from visitor facts and collected variables.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SelriTo.Core.Conversations;

namespace SelriTo.Core.BotFlows;

/// <summary>What the run knows about the visitor without asking.</summary>
public sealed class BotFlowVisitor
{
    /// <summary>
    /// Lookup exposes these values under the keys name, page, country, language, department,
    /// returning, cart.value and cart.items, so condition rules and {placeholders} can read them;
    /// these keys shadow any flow variable with the same name.
    /// </summary>
    public string? Name { get; init; }
    public string? Page { get; init; }
    public string? Country { get; init; }
    public string? Language { get; init; }
    public string? Department { get; init; }
    /// <summary>
    /// Lookup renders this as the text "true" or "false", so a condition rule compares it as a
    /// string.
    /// </summary>
    public bool Returning { get; init; }
    /// <summary>
    /// Lookup formats this with "0.##", so 12.5 reads "12.5" and 3.456 reads "3.46"; the gt and lt
    /// rules parse it back as a number.
    /// </summary>
    public decimal? CartValue { get; init; }
    public int? CartItems { get; init; }
}

/// <summary>One thing the bot says; InteractiveJson carries buttons when the step offers them.</summary>
public sealed record BotFlowMessage(string NodeId, string Text, string? InteractiveJson = null);

/// <summary>The assistant's answer, and whether it asked for a human.</summary>
public sealed record BotFlowAiAnswer(string Text, bool InterventionRequested);

/// <summary>
/// An action's result: Status is done, failed, pending_agent or pending_visitor; RunId names a pending run,
/// ResultJson the tool's answer.
/// </summary>
public sealed record BotFlowActionOutcome(string Status, int? RunId = null, string? ResultJson = null);

/// <summary>The host's side effects a flow can cause: AI answers and tool actions.</summary>
public interface IBotFlowEffects
{
    /// <summary>
    /// Receives the visitor's cleaned input from an AI step. A true InterventionRequested sends the
    /// run to the step's fallback or to a handoff.
    /// </summary>
    Task<BotFlowAiAnswer> AnswerAsync(string question, CancellationToken ct);
    /// <summary>
    /// Receives the action step's arguments after placeholders are filled. A pending_agent or
    /// pending_visitor status parks the run in waiting_action; "done" continues; any other status
    /// goes to the fallback.
    /// </summary>
    Task<BotFlowActionOutcome> RunActionAsync(string action, IReadOnlyDictionary<string, string> arguments, CancellationToken ct);
    /// <summary>
    /// Called only after a visitor's yes or no on a pending_visitor run; the outcome it returns is
    /// settled like any other finished action.
    /// </summary>
    Task<BotFlowActionOutcome> ConfirmActionAsync(int runId, bool confirm, CancellationToken ct);
    /// <summary>Null while the run still waits for a decision.</summary>
    Task<BotFlowActionOutcome?> PollActionAsync(int runId, CancellationToken ct);
}

/// <summary>What a flow collected for the team: labels, attributes, department and team.</summary>
public sealed class BotFlowHandoffData
{
    public IReadOnlyList<string> Labels { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> Attributes { get; init; } = new Dictionary<string, string>();
    public int? DepartmentId { get; init; }
    public int? TeamId { get; init; }

    /// <summary>
    /// JsonIgnore keeps this computed flag out of the serialized data; it is true only when all
    /// four parts are unset or empty.
    /// </summary>
    [JsonIgnore] public bool IsEmpty => Labels.Count == 0 && Attributes.Count == 0 && DepartmentId is null && TeamId is null;
}

/// <summary>Puts a flow's handoff data onto a conversation.</summary>
public interface IBotFlowHandoffApplier
{
    Task ApplyAsync(int sessionId, BotFlowHandoffData data, CancellationToken ct = default);
}

/// <summary>
/// Where a run stands: the current step, its status (running, waiting_action, handoff, ended), the
/// collected variables and handoff data, and the steps reached and left (for the per-step counts).
/// Plain data, so the designer's simulator can hand it to the browser and back.
/// </summary>
public sealed class BotFlowRunState
{
    /// <summary>
    /// Enter sets this to each step as the walk reaches it, so after a call it names the step that
    /// waits, or the one where the run handed off or ended.
    /// </summary>
    public string? NodeId { get; set; }
    public string Status { get; set; } = "running";
    /// <summary>
    /// SetVar fills this and caps it at MaxVars names and MaxValue characters per value.
    /// </summary>
    public Dictionary<string, string> Vars { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps the step ids entered across turns, trimmed by Enter to the last MaxPath entries.
    /// </summary>
    public List<string> Path { get; set; } = new();
    /// <summary>
    /// Reached and Left persist across turns so each step is reported in FirstReached or FirstLeft
    /// at most once per run.
    /// </summary>
    public HashSet<string> Reached { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> Left { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Apply fills this with at most 20 labels and skips any that differ from a stored one only in
    /// case.
    /// </summary>
    public List<string> Labels { get; set; } = new();
    public Dictionary<string, string> Attributes { get; set; } = new(StringComparer.Ordinal);
    public int? DepartmentId { get; set; }
    public int? TeamId { get; set; }
    /// <summary>Refused answers at the current step.</summary>
    public int Retries { get; set; }
    /// <summary>
    /// Set when an action is pending and cleared by SettleAsync; ContinueAsync and PollAsync need
    /// it to address the host's run.
    /// </summary>
    public int? ActionRunId { get; set; }
    /// <summary>Who decides a pending action: "agent" or "visitor".</summary>
    public string? ActionMode { get; set; }

    /// <summary>
    /// Once finished, ContinueAsync ignores input, and Enter no longer resets the status to
    /// running.
    /// </summary>
    [JsonIgnore] public bool Finished => Status is "handoff" or "ended";
}

/// <summary>What one engine call produced: the messages, the steps passed, and the steps first reached or left in this run.</summary>
public sealed class BotFlowStep
{
    public List<BotFlowMessage> Messages { get; } = new();
    /// <summary>
    /// Counts every step entered in this call; RunFromAsync stops the walk when it reaches
    /// MaxStepsPerTurn.
    /// </summary>
    public List<string> Visited { get; } = new();
    /// <summary>
    /// Only ids that the run state's Reached or Left set had not yet held are added to these two
    /// lists, so per-step counts add each step once per run.
    /// </summary>
    public List<string> FirstReached { get; } = new();
    public List<string> FirstLeft { get; } = new();
}

/// <summary>A simulated step for the designer.</summary>
public sealed record BotFlowSimulation(BotFlowRunState State, IReadOnlyList<BotFlowMessage> Messages,
    IReadOnlyList<string> Visited, IReadOnlyList<string> Path);

/// <summary>
/// Walks a flow: from a step it runs on until a step waits for the visitor (buttons, input, AI), an
/// action waits for a decision, or the flow hands off or ends. Stateless; all state is the run state.
/// </summary>
public static class BotFlowEngine
{
    /// <summary>
    /// MaxRetries counts refused answers at one step, MaxPath bounds Path, MaxValue and MaxVars
    /// bound Vars, and MaxInput bounds cleaned visitor text.
    /// </summary>
    public const int MaxStepsPerTurn = 50, MaxRetries = 3, MaxPath = 200, MaxValue = 600, MaxVars = 60, MaxInput = 1000;
    private const string Running = "running", WaitingAction = "waiting_action", Handoff = "handoff", Ended = "ended";
    private const string HandoffText = "Let me connect you with our team.";

    /// <summary>
    /// Matches lowercase names with at most one dotted lowercase part, such as {name}, {order_id}
    /// or {cart.value}; {Name} or {a.b.c} stay as literal text.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{([a-z][a-z0-9_]*(?:\.[a-z]+)?)\}", RegexOptions.CultureInvariant);
    private static readonly Regex Email = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// YesNo matches these whole words or phrases only, after lowercasing and trimming trailing
    /// full stops and exclamation marks.
    /// </summary>
    private static readonly string[] Yes = ["yes", "y", "ok", "okay", "sure", "confirm", "go ahead", "yes please"];
    private static readonly string[] No = ["no", "n", "cancel", "stop", "no thanks", "don't"];

    /// <summary>
    /// NodeId is null when the graph has no start step, and StartAsync then ends the run at once.
    /// </summary>
    public static BotFlowRunState NewState(BotFlowGraph graph, BotFlowVisitor visitor) => new() { NodeId = graph.StartNode?.Id };

    /// <summary>Visitor text made safe to keep: trimmed, control characters blanked, at most <see cref="MaxInput"/> characters.</summary>
    public static string CleanInput(string? message)
    {
        // The first Trim drops surrounding whitespace; control characters left inside become
        // spaces, and the second Trim removes any that ended up at the edges.
        var chars = (message ?? "").Trim().Select(c => char.IsControl(c) ? ' ' : c).ToArray();
        var s = new string(chars).Trim();
        return s.Length <= MaxInput ? s : s[..MaxInput];
    }

    public static async Task<BotFlowStep> StartAsync(BotFlowGraph graph, BotFlowRunState state, BotFlowVisitor visitor,
        IBotFlowEffects effects, CancellationToken ct)
    {
        var step = new BotFlowStep();
        // Resumes at the saved step if the graph still has it, otherwise starts over from the
        // start step.
        var start = graph.Find(state.NodeId) ?? graph.StartNode;
        if (start == null) { state.Status = Ended; return step; }
        await RunFromAsync(graph, state, start, visitor, effects, step, ct);
        return step;
    }

    /// <summary>The visitor answered the waiting step.</summary>
    public static async Task<BotFlowStep> ContinueAsync(BotFlowGraph graph, BotFlowRunState state, string input,
        BotFlowVisitor visitor, IBotFlowEffects effects, CancellationToken ct)
    {
        var step = new BotFlowStep();
        if (state.Finished) return step;
        var node = graph.Find(state.NodeId);
        // A saved step missing from the graph, for example after the flow was edited, ends the run
        // without a message.
        if (node == null) { state.Status = Ended; return step; }
        input = CleanInput(input);

        if (state.Status == WaitingAction)
        {
            // In agent mode only the team can decide, so the visitor's text changes nothing and
            // the run keeps waiting.
            if (state.ActionMode != "visitor" || state.ActionRunId is not int runId)
            {
                Say(step, node, "We're still waiting for our team to approve this - one moment.");
                return step;
            }
            var answer = YesNo(input);
            // A reply that is not a recognised yes or no asks again and keeps the pending action.
            if (answer == null) { AskConfirm(step, node); return step; }
            var confirmed = await effects.ConfirmActionAsync(runId, answer.Value, ct);
            await SettleAsync(graph, state, node, confirmed, visitor, effects, step, ct);
            return step;
        }

        switch (node.Type)
        {
            case BotFlowNodeTypes.Buttons:
                // A miss counts as a refused answer; a hit stores the option's Value, or its Label
                // when Value is null, before moving on.
                var option = MatchOption(node, input);
                if (option == null) { await RetryAsync(graph, state, node, "Please choose one of the options.", visitor, effects, step, ct); break; }
                if (node.Variable != null) SetVar(state, node.Variable, option.Value ?? option.Label);
                await GoAsync(graph, state, node, option.Next, visitor, effects, step, ct);
                break;
            case BotFlowNodeTypes.Input:
                // CheckInput also normalises the kept value, for example numbers are rewritten in
                // invariant form before being stored.
                var error = CheckInput(node.InputType, input, out var value);
                if (error != null) { await RetryAsync(graph, state, node, node.Error ?? error, visitor, effects, step, ct); break; }
                if (node.Variable != null) SetVar(state, node.Variable, value);
                await GoAsync(graph, state, node, node.Next, visitor, effects, step, ct);
                break;
            case BotFlowNodeTypes.Ai:
                // Empty input leaves the AI step waiting and produces no messages.
                if (input.Length == 0) break;
                var ai = await effects.AnswerAsync(input, ct);
                if (!string.IsNullOrWhiteSpace(ai.Text)) Say(step, node, ai.Text);
                // Without a fallback step the run hands off silently here. Without Next the run
                // stays on this AI step, so the next input is another question.
                if (ai.InterventionRequested) await FallbackAsync(graph, state, node, null, visitor, effects, step, ct);
                else if (node.Next != null) await GoAsync(graph, state, node, node.Next, visitor, effects, step, ct);
                break;
            default:
                // Any other step type is entered again and walked from there.
                await RunFromAsync(graph, state, node, visitor, effects, step, ct);
                break;
        }
        return step;
    }

    /// <summary>Checks a pending action; an empty step while it still waits.</summary>
    public static async Task<BotFlowStep> PollAsync(BotFlowGraph graph, BotFlowRunState state, BotFlowVisitor visitor,
        IBotFlowEffects effects, CancellationToken ct)
    {
        var step = new BotFlowStep();
        // Only a run in waiting_action with a run id is polled; other states return an empty step.
        if (state.Status != WaitingAction || state.ActionRunId is not int runId) return step;
        var node = graph.Find(state.NodeId);
        if (node == null) { state.Status = Ended; return step; }
        var outcome = await effects.PollActionAsync(runId, ct);
        // A null outcome or any status beginning with "pending" leaves the state unchanged, so the
        // host can poll again later.
        if (outcome == null || outcome.Status.StartsWith("pending", StringComparison.Ordinal)) return step;
        await SettleAsync(graph, state, node, outcome, visitor, effects, step, ct);
        return step;
    }

    // ─── walking ───

    private static async Task RunFromAsync(BotFlowGraph graph, BotFlowRunState state, BotFlowNode node, BotFlowVisitor visitor,
        IBotFlowEffects effects, BotFlowStep step, CancellationToken ct)
    {
        // Each pass enters one step, runs it, then either returns because the step waits or
        // finishes, or follows next to the following step.
        while (true)
        {
            // Visited grows by one per entered step, so the fifty-first step in one call is never
            // entered and the handoff text is attributed to it.
            if (step.Visited.Count >= MaxStepsPerTurn)
            {
                // A loop of steps that never waits: hand over rather than spin.
                state.Status = Handoff;
                Say(step, node, HandoffText);
                return;
            }
            // Entering first records the step as current, so a step that returns below is where
            // the next call resumes.
            Enter(state, node, step);
            string? next;
            switch (node.Type)
            {
                case BotFlowNodeTypes.Start:
                    next = node.Next;
                    break;
                case BotFlowNodeTypes.Message:
                    Say(step, node, Render(node.Text, state, visitor));
                    next = node.Next;
                    break;
                case BotFlowNodeTypes.Buttons:
                    // Buttons, input and AI steps stop the walk here without being left; GoAsync
                    // leaves them once the visitor's answer is handled.
                    AskButtons(step, node, Render(node.Text, state, visitor));
                    return;
                case BotFlowNodeTypes.Input:
                case BotFlowNodeTypes.Ai:
                    if (!string.IsNullOrWhiteSpace(node.Text)) Say(step, node, Render(node.Text, state, visitor));
                    return;
                case BotFlowNodeTypes.Condition:
                    next = Branch(node, state, visitor);
                    break;
                case BotFlowNodeTypes.Set:
                    Apply(node, state, visitor);
                    next = node.Next;
                    break;
                case BotFlowNodeTypes.Action:
                    // Each argument value has its placeholders filled before the call, with
                    // ordinal keys.
                    var args = (node.Arguments ?? new()).ToDictionary(kv => kv.Key, kv => Render(kv.Value, state, visitor), StringComparer.Ordinal);
                    var outcome = await effects.RunActionAsync(node.Action ?? "", args, ct);
                    // A pending outcome keeps the run on this action step; ContinueAsync or
                    // PollAsync settles it later.
                    if (outcome.Status is "pending_agent" or "pending_visitor")
                    {
                        state.Status = WaitingAction;
                        state.ActionRunId = outcome.RunId;
                        state.ActionMode = outcome.Status == "pending_visitor" ? "visitor" : "agent";
                        if (state.ActionMode == "visitor") AskConfirm(step, node);
                        else Say(step, node, string.IsNullOrWhiteSpace(node.Text)
                            ? "One moment - a member of our team needs to approve this." : Render(node.Text, state, visitor));
                        return;
                    }
                    // An outcome that is already final is settled at once, which continues or
                    // falls back from this step.
                    await SettleAsync(graph, state, node, outcome, visitor, effects, step, ct);
                    return;
                case BotFlowNodeTypes.Handoff:
                    // The step's department, when set, replaces any department collected earlier.
                    if (node.DepartmentId is int d) state.DepartmentId = d;
                    if (!string.IsNullOrWhiteSpace(node.Text)) Say(step, node, Render(node.Text, state, visitor));
                    state.Status = Handoff;
                    return;
                case BotFlowNodeTypes.End:
                    if (!string.IsNullOrWhiteSpace(node.Text)) Say(step, node, Render(node.Text, state, visitor));
                    state.Status = Ended;
                    return;
                // An unknown step type hands off rather than guessing a route.
                default:
                    state.Status = Handoff;
                    return;
            }
            // Only steps that pass straight through are marked as left here.
            Leave(state, node, step);
            var target = graph.Find(next);
            // A missing or unknown next id ends the run, so a message step with no Next closes the
            // flow.
            if (target == null) { state.Status = Ended; return; }
            node = target;
        }
    }

    private static Task GoAsync(BotFlowGraph graph, BotFlowRunState state, BotFlowNode from, string? next, BotFlowVisitor visitor,
        IBotFlowEffects effects, BotFlowStep step, CancellationToken ct)
    {
        // Marks the waiting step as left before the target is entered, so the first-left counts
        // include answered steps.
        Leave(state, from, step);
        var target = graph.Find(next);
        if (target == null) { state.Status = Ended; return Task.CompletedTask; }
        return RunFromAsync(graph, state, target, visitor, effects, step, ct);
    }

    /// <summary>The step's fallback when it has one, else a handoff (with <paramref name="text"/> when given).</summary>
    private static Task FallbackAsync(BotFlowGraph graph, BotFlowRunState state, BotFlowNode node, string? text, BotFlowVisitor visitor,
        IBotFlowEffects effects, BotFlowStep step, CancellationToken ct)
    {
        // A fallback step takes priority; the handoff text is shown only when no fallback exists.
        if (node.Fallback != null) return GoAsync(graph, state, node, node.Fallback, visitor, effects, step, ct);
        if (text != null) Say(step, node, text);
        state.Status = Handoff;
        return Task.CompletedTask;
    }

    private static async Task RetryAsync(BotFlowGraph graph, BotFlowRunState state, BotFlowNode node, string error, BotFlowVisitor visitor,
        IBotFlowEffects effects, BotFlowStep step, CancellationToken ct)
    {
        // Enter resets Retries on each step, so this counts refusals at the current step only: the
        // first two repeat the error, the third goes to the fallback or a handoff.
        state.Retries++;
        if (state.Retries >= MaxRetries) { await FallbackAsync(graph, state, node, HandoffText, visitor, effects, step, ct); return; }
        // Buttons steps resend their buttons with the error, so the visitor can still tap one.
        if (node.Type == BotFlowNodeTypes.Buttons) AskButtons(step, node, Render(error, state, visitor));
        else Say(step, node, Render(error, state, visitor));
    }

    private static Task SettleAsync(BotFlowGraph graph, BotFlowRunState state, BotFlowNode node, BotFlowActionOutcome outcome,
        BotFlowVisitor visitor, IBotFlowEffects effects, BotFlowStep step, CancellationToken ct)
    {
        // The waiting state must be cleared first, because Enter keeps a waiting_action status and
        // the following steps would otherwise still look pending.
        state.Status = Running;
        state.ActionRunId = null;
        state.ActionMode = null;
        // Every status other than "done", including failed, takes the fallback route with an
        // apology.
        if (outcome.Status != "done")
            return FallbackAsync(graph, state, node, "Sorry, that didn't work. " + HandoffText, visitor, effects, step, ct);
        // The tool's JSON result is stored under the step's variable, cut to MaxValue characters
        // by SetVar.
        if (node.Variable != null) SetVar(state, node.Variable, outcome.ResultJson ?? "");
        return GoAsync(graph, state, node, node.Next, visitor, effects, step, ct);
    }

    private static void Enter(BotFlowRunState state, BotFlowNode node, BotFlowStep step)
    {
        state.NodeId = node.Id;
        state.Retries = 0;
        // Handoff, ended and waiting_action statuses survive entering a step; all others become
        // running.
        if (!state.Finished && state.Status != WaitingAction) state.Status = Running;
        step.Visited.Add(node.Id);
        state.Path.Add(node.Id);
        // Removes the oldest entries so Path holds only the last MaxPath ids.
        if (state.Path.Count > MaxPath) state.Path.RemoveRange(0, state.Path.Count - MaxPath);
        // HashSet.Add returns true only on the first insert, which limits FirstReached to new
        // steps.
        if (state.Reached.Add(node.Id)) step.FirstReached.Add(node.Id);
    }

    private static void Leave(BotFlowRunState state, BotFlowNode node, BotFlowStep step)
    {
        // Like Enter, reports the step as first left only once per run.
        if (state.Left.Add(node.Id)) step.FirstLeft.Add(node.Id);
    }

    // ─── step behaviour ───

    private static void Say(BotFlowStep step, BotFlowNode node, string text) => step.Messages.Add(new BotFlowMessage(node.Id, text));

    /// <summary>
    /// Value falls back to Label, so the reply a channel sends back always has something
    /// MatchOption can match.
    /// </summary>
    private static void AskButtons(BotFlowStep step, BotFlowNode node, string text) =>
        Ask(step, node, text, (node.Options ?? new()).Select(o => new InteractiveOption { Label = o.Label, Value = o.Value ?? o.Label }));

    private static void AskConfirm(BotFlowStep step, BotFlowNode node) =>
        Ask(step, node, "Shall I go ahead?", [new InteractiveOption { Label = "Yes", Value = "yes" }, new InteractiveOption { Label = "No", Value = "no" }]);

    /// <summary>
    /// The buttons travel as JSON in InteractiveJson, and the text is kept in both the message and
    /// the interactive payload.
    /// </summary>
    private static void Ask(BotFlowStep step, BotFlowNode node, string text, IEnumerable<InteractiveOption> options) =>
        step.Messages.Add(new BotFlowMessage(node.Id, text, new InteractiveMessage { Type = "options", Text = text, Options = options.ToList() }.ToJson()));

    private static BotFlowOption? MatchOption(BotFlowNode node, string input)
    {
        var options = node.Options ?? new();
        // The first option whose label or value equals the input ignoring case wins, in option
        // order.
        var hit = options.FirstOrDefault(o => string.Equals(o.Label, input, StringComparison.OrdinalIgnoreCase)
                                              || (o.Value != null && string.Equals(o.Value, input, StringComparison.OrdinalIgnoreCase)));
        // A number picks the button in that place, for channels that show the buttons as a list.
        if (hit == null && int.TryParse(input, out var n) && n >= 1 && n <= options.Count) hit = options[n - 1];
        return hit;
    }

    private static bool? YesNo(string input)
    {
        // "Yes!" becomes "yes" and confirms, "No thanks." refuses, while "sure thing" matches
        // neither and returns null.
        var s = input.Trim().TrimEnd('.', '!').ToLowerInvariant();
        return Yes.Contains(s) ? true : No.Contains(s) ? false : null;
    }

    /// <summary>Null when the answer fits the input type; <paramref name="value"/> is what is kept.</summary>
    private static string? CheckInput(string? type, string input, out string value)
    {
        // The kept value starts as the cleaned input, and only the number case replaces it.
        value = input;
        if (input.Length == 0) return "Please type an answer.";
        switch (type)
        {
            case "email":
                return Email.IsMatch(input) ? null : "That doesn't look like an e-mail address - please try again.";
            case "phone":
                // "+1 (555) 010-2030" has 11 digits and only allowed characters, so it passes;
                // letters or more than 20 digits fail.
                var digits = input.Count(char.IsAsciiDigit);
                return digits is >= 6 and <= 20 && input.All(c => char.IsAsciiDigit(c) || c is '+' or ' ' or '-' or '(' or ')' or '.')
                    ? null : "That doesn't look like a phone number - please try again.";
            case "number":
                if (!decimal.TryParse(input, NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
                    return "Please answer with a number.";
                // Thousands separators are dropped, so "1,234.50" is kept as "1234.50".
                value = n.ToString(CultureInfo.InvariantCulture);
                return null;
            // Other input types accept any non-empty answer.
            default:
                return null;
        }
    }

    private static string? Branch(BotFlowNode node, BotFlowRunState state, BotFlowVisitor visitor)
    {
        // Rules are tried in order and the first match picks its Next; when none match, the step's
        // own Next is used.
        foreach (var rule in node.Rules ?? new())
            if (Test(rule, Lookup(rule.Field, state, visitor))) return rule.Next;
        return node.Next;
    }

    private static bool Test(BotFlowRule rule, string? fact)
    {
        // Text comparisons use the trimmed rule value and ignore case; not_equals is true when the
        // fact is missing.
        var value = rule.Value?.Trim() ?? "";
        var present = !string.IsNullOrWhiteSpace(fact);
        static bool Num(string? s, out decimal d) => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d);
        return rule.Operator switch
        {
            "equals" => present && string.Equals(fact!.Trim(), value, StringComparison.OrdinalIgnoreCase),
            "not_equals" => !present || !string.Equals(fact!.Trim(), value, StringComparison.OrdinalIgnoreCase),
            "contains" => present && fact!.Contains(value, StringComparison.OrdinalIgnoreCase),
            "exists" => present,
            "not_exists" => !present,
            "gt" => Num(fact, out var a) && Num(value, out var b) && a > b,
            "lt" => Num(fact, out var c) && Num(value, out var e) && c < e,
            _ => false,
        };
    }

    private static void Apply(BotFlowNode node, BotFlowRunState state, BotFlowVisitor visitor)
    {
        // Labels stop at 20; later ones are dropped without notice.
        foreach (var label in node.Labels ?? new())
            if (state.Labels.Count < 20 && !state.Labels.Contains(label, StringComparer.OrdinalIgnoreCase)) state.Labels.Add(label);
        foreach (var (key, raw) in node.Attributes ?? new())
        {
            // Keys BotFlowNames rejects are skipped; past 20 attributes, existing keys can still
            // be overwritten but new ones are dropped.
            if (!BotFlowNames.IsAttributeKey(key) || (state.Attributes.Count >= 20 && !state.Attributes.ContainsKey(key))) continue;
            var v = Render(raw, state, visitor);
            // Values are rendered first, then cut to 200 characters.
            state.Attributes[key] = v.Length <= 200 ? v : v[..200];
        }
        if (node.DepartmentId is int d) state.DepartmentId = d;
        if (node.TeamId is int t) state.TeamId = t;
    }

    private static void SetVar(BotFlowRunState state, string name, string value)
    {
        // Names over 90 characters are ignored, and once MaxVars names exist only existing ones
        // can be overwritten.
        if (name.Length > 90 || (state.Vars.Count >= MaxVars && !state.Vars.ContainsKey(name))) return;
        state.Vars[name] = value.Length <= MaxValue ? value : value[..MaxValue];
    }

    /// <summary>A visitor value or a variable; null when unknown.</summary>
    private static string? Lookup(string field, BotFlowRunState state, BotFlowVisitor visitor) => field switch
    {
        "name" => visitor.Name,
        "page" => visitor.Page,
        "country" => visitor.Country,
        "language" => visitor.Language,
        "department" => visitor.Department,
        "returning" => visitor.Returning ? "true" : "false",
        "cart.value" => visitor.CartValue?.ToString("0.##", CultureInfo.InvariantCulture),
        "cart.items" => visitor.CartItems?.ToString(CultureInfo.InvariantCulture),
        _ => state.Vars.TryGetValue(field, out var v) ? v : null,
    };

    /// <summary>Fills {name}-style placeholders from the visitor and the variables; unknown ones become empty.</summary>
    public static string Render(string? text, BotFlowRunState state, BotFlowVisitor visitor) =>
        Placeholder.Replace(text ?? "", m =>
        {
            var key = m.Groups[1].Value;
            // Visitor keys are looked up before variables, so a flow variable named "page" is
            // never read.
            var v = Lookup(key, state, visitor);
            // An unknown or blank name renders as "there", so "Hi {name}" reads "Hi there"; other
            // unknown keys render as empty text.
            return string.IsNullOrWhiteSpace(v) && key == "name" ? "there" : v ?? "";
        });
}
