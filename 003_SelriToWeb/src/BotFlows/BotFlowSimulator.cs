using SelriTo.Core.BotFlows;

namespace SelriTo.Web.BotFlows;

/// <summary>
/// Walks a flow graph entirely in memory so the bot builder can preview a conversation without writing a
/// single row. Effects are simulated (a fixed action outcome, a canned AI answer), and the run state is
/// returned for the builder's own bookkeeping.
/// </summary>
public static class BotFlowSimulator
{
    /// <summary>The action outcomes the builder lets a tester pick between; anything else means "done".</summary>
    public static readonly IReadOnlyList<string> ActionOutcomes = ["done", "failed", "agent", "visitor"];

    /// <summary>
    /// Run one simulated step. A null or unknown <paramref name="state"/> starts a new run; an empty
    /// <paramref name="input"/> while the run is waiting polls (settling an action) rather than answering.
    /// </summary>
    public static async Task<BotFlowSimulation> RunAsync(
        BotFlowGraph graph, BotFlowRunState? state, string input, BotFlowVisitor visitor, string? actionOutcome, CancellationToken ct)
    {
        // An unrecognised or missing outcome falls back to "done", so a tester who picks nothing
        // sees the happy path.
        var effects = new SimulatedEffects(actionOutcome);
        BotFlowStep step;

        // A state whose node is no longer in the graph (the builder edited the flow since)
        // restarts the run rather than continuing from a node that no longer exists.
        if (state == null || graph.Find(state.NodeId) == null)
        {
            state = BotFlowEngine.NewState(graph, visitor);
            step = await BotFlowEngine.StartAsync(graph, state, visitor, effects, ct);
        }
        else if (state.Status == "waiting_action" && string.IsNullOrEmpty(input))
        {
            // Only a waiting run with no typed input polls; any text while waiting is passed to
            // ContinueAsync as an answer.
            step = await BotFlowEngine.PollAsync(graph, state, visitor, effects, ct);
        }
        else
        {
            step = await BotFlowEngine.ContinueAsync(graph, state, input, visitor, effects, ct);
        }

        // The path is copied so the returned list does not change if the state is reused for
        // another step.
        return new BotFlowSimulation(state, step.Messages, step.Visited, state.Path.ToList());
    }

    /// <summary>
    /// Bound a run state the client sent back, so a tampered payload cannot blow up memory. Returns null
    /// when it is structurally unusable and the simulation should restart clean.
    /// </summary>
    public static BotFlowRunState? Sanitize(BotFlowRunState? s)
    {
        if (s == null) return null;
        // Any single limit exceeded rejects the whole state; nothing is trimmed. A null value
        // inside Vars also rejects, because later code reads values as strings.
        if (s.Vars == null || s.Vars.Count > 60 ||
            s.Vars.Any(kv => kv.Key.Length > 90 || kv.Value == null || kv.Value.Length > 600)) return null;
        if (s.Path == null || s.Path.Count > 200 || s.Reached == null || s.Reached.Count > 200 ||
            s.Left == null || s.Left.Count > 200) return null;
        if (s.Labels == null || s.Labels.Count > 20 || s.Attributes == null || s.Attributes.Count > 20) return null;
        // Collections are rebuilt with ordinal comparers because deserialised ones may carry a
        // different comparer, and the engine's lookups would otherwise match keys differently.
        s.Vars = new Dictionary<string, string>(s.Vars, StringComparer.Ordinal);
        s.Reached = new HashSet<string>(s.Reached, StringComparer.Ordinal);
        s.Left = new HashSet<string>(s.Left, StringComparer.Ordinal);
        s.Attributes = new Dictionary<string, string>(s.Attributes, StringComparer.Ordinal);
        // Retries outside 0 to 3 are pulled back into range instead of rejecting the state, so the
        // step can still proceed.
        s.Retries = Math.Clamp(s.Retries, 0, 3);
        return s;
    }

    /// <summary>Stand-in for the live server: deterministic, with no side effects.</summary>
    private sealed class SimulatedEffects : IBotFlowEffects
    {
        private readonly string _outcome;

        /// <summary>
        /// Checked against the same list the builder offers, so the switch in RunActionAsync only
        /// ever sees those four values.
        /// </summary>
        public SimulatedEffects(string? outcome) => _outcome = ActionOutcomes.Contains(outcome ?? "") ? outcome! : "done";

        public Task<BotFlowAiAnswer> AnswerAsync(string question, CancellationToken ct)
            => Task.FromResult(new BotFlowAiAnswer(
                "(Simulated AI answer to \"" + (question.Length <= 80 ? question : question[..80] + "...") +
                "\". In the widget the assistant answers from your knowledge base.)",
                InterventionRequested: false));

        /// <summary>
        /// RunId 1 is a placeholder; ConfirmActionAsync and PollActionAsync here ignore the id and
        /// settle immediately.
        /// </summary>
        public Task<BotFlowActionOutcome> RunActionAsync(string action, IReadOnlyDictionary<string, string> arguments, CancellationToken ct)
            => Task.FromResult(_outcome switch
            {
                "failed" => new BotFlowActionOutcome("failed"),
                "agent" => new BotFlowActionOutcome("pending_agent", RunId: 1),
                "visitor" => new BotFlowActionOutcome("pending_visitor", RunId: 1),
                _ => new BotFlowActionOutcome("done", ResultJson: "{}")
            });

        public Task<BotFlowActionOutcome> ConfirmActionAsync(int runId, bool confirm, CancellationToken ct)
            => Task.FromResult(new BotFlowActionOutcome(confirm ? "done" : "failed", ResultJson: "{}"));

        /// <summary>
        /// Polling always succeeds at once, so a simulated "waiting_action" state settles on the
        /// first empty input.
        /// </summary>
        public Task<BotFlowActionOutcome> PollActionAsync(int runId, CancellationToken ct)
            => Task.FromResult(new BotFlowActionOutcome("done", ResultJson: "{}"));
    }
}
