using System.Collections.Concurrent;
using SelriTo.Core.BotFlows;
using SelriTo.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace SelriTo.Web.BotFlows;

/// <summary>
/// Runs published bot flows for live visitors. One active flow at a time.
///
/// Runs are held in memory, keyed by the visitor's id. A visitor's flow
/// state therefore lives and dies with this process: restarting the server drops
/// every run in flight, and the next message simply starts again from the flow's
/// start node. That is a deliberate tradeoff — the resumable state is a single
/// small record, and persisting it would add storage and cleanup for a case we
/// have chosen to degrade gracefully rather than preserve.
///
/// Each run is guarded by its own lock. A message and a poll for the same visitor
/// can race — the widget keeps polling while a bot action is settling — and two
/// concurrent steps against one state would interleave into nonsense.
/// </summary>
public sealed class BotFlowRuntime
{
    /// <summary>
    /// A run that has seen no activity for this long is treated as abandoned and
    /// pruned. Twelve hours comfortably covers a handoff to a human that has not
    /// been answered overnight; it is never inferred from wall-clock session age
    /// alone because a visitor can idle mid-flow indefinitely.
    /// </summary>
    internal static readonly TimeSpan StaleRunAge = TimeSpan.FromHours(12);

    /// <summary>
    /// The hardest ceiling on how many runs we hold at once. Pruning only removes
    /// runs that have gone quiet, so a busy site full of distinct visitors would
    /// otherwise grow this without bound; the oldest runs above the cap are
    /// dropped even if they are still being worked on. A dropped run is not lost —
    /// the visitor's next message simply starts a fresh run from the start node.
    /// </summary>
    internal const int MaxRuns = 2000;

    /// <summary>
    /// How many transcript lines a conversation may keep. Conversations get
    /// longer than one flow iteration, so this is what keeps the diagnostics panel
    /// from eventually holding a whole session in memory.
    /// </summary>
    internal const int MaxTranscript = 60;

    /// <summary>
    /// The most "Activity" notes kept on one conversation. Notes are a short
    /// human timeline (what the bot did, and when), so this stays small.
    /// </summary>
    internal const int MaxNotes = 20;

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<BotFlowRuntime> _logger;
    private readonly SelriTo.Core.Licensing.IFeatureGate? _gate;

    // The published flow changes rarely — only when someone publishes — but a
    // step needs it on every message, and every poll while a bot action settles
    // runs a step too. Loading it means a database scope and a query, so it is
    // cached for a few seconds. That is short enough that a publish reaches
    // conversations almost immediately, which is all that matters.
    private ActiveFlow? _active;
    private readonly object _activeLock = new();
    private DateTime _activeUntil = DateTime.MinValue;

    /// <summary>
    /// The active flow barely changes — it moves only when someone publishes — but
    /// a bot step needs it on every message AND on every poll while a bot action is
    /// settling, and polls arrive every few seconds. Without a cache that is a
    /// database scope and a query on every poll, which at modest concurrency is real
    /// load made entirely of nothing having happened. A few seconds is short enough
    /// that a publish still reaches conversations almost immediately.
    /// </summary>
    private static readonly TimeSpan ActiveCacheFor = TimeSpan.FromSeconds(5);

    private sealed record ActiveFlow(int FlowId, int Version, BotFlowGraph Graph);

    public BotFlowRuntime(
        IServiceScopeFactory scopes,
        ILogger<BotFlowRuntime> logger,
        SelriTo.Core.Licensing.IFeatureGate? gate = null)
    {
        _scopes = scopes;
        _logger = logger;
        _gate = gate;
    }

    /// <summary>
    /// Forget cached state so the next use re-reads. Called when a flow is
    /// published or rolled back, so a change made in the designer takes effect
    /// without waiting out the cache.
    /// </summary>
    public void Invalidate()
    {
        // Only the expiry is reset. The stale flow stays in _active until the next ActiveAsync
        // replaces it, and runs already started keep the graph and version they captured.
        lock (_activeLock) _activeUntil = DateTime.MinValue;
    }

    // ------------------------------------------------------------------
    // Entry points
    // ------------------------------------------------------------------

    /// <summary>
    /// Is there a published flow? Goes through ActiveAsync so it shares the cached
    /// active flow and cannot disagree with StartAsync about whether a bot run
    /// would happen.
    /// </summary>
    public async Task<bool> HasActiveFlowAsync(CancellationToken ct)
        => await ActiveAsync(ct) is not null;

    /// <summary>
    /// Begin a flow for the visitor. Returns null when there is no active
    /// published flow, in which case the conversation behaves exactly as it
    /// always did.
    /// </summary>
    public async Task<BotFlowTurn?> StartAsync(
        string visitorId, BotFlowVisitor visitor, IBotFlowEffects effects, CancellationToken ct)
    {
        var active = await ActiveAsync(ct);
        if (active is null) return null;

        // Pruning runs only when a run is created, so the linear scan happens here rather than on
        // every message.
        Prune(DateTime.UtcNow);
        var run = new Run
        {
            FlowId = active.FlowId,
            Version = active.Version,
            Graph = active.Graph,
            Visitor = visitor,
            State = BotFlowEngine.NewState(active.Graph, visitor),
        };
        // Registering the run replaces any earlier run for this visitor outright, so a second
        // start abandons the old state rather than merging with it. The run is visible to
        // ContinueAsync and PollAsync before its lock is taken below, so one of those can slip in
        // first and step the fresh state before the start step has run.
        _runs[visitorId] = run;

        await run.Lock.WaitAsync(ct);
        try
        {
            var step = await BotFlowEngine.StartAsync(run.Graph, run.State, visitor, effects, ct);
            return await CompleteAsync(run, step, effects, ct);
        }
        finally { run.Lock.Release(); }
    }

    /// <summary>The visitor sent a message; continue the flow.</summary>
    public async Task<BotFlowTurn?> ContinueAsync(
        string visitorId, string message, IBotFlowEffects effects, CancellationToken ct)
    {
        if (!_runs.TryGetValue(visitorId, out var run)) return null;

        await run.Lock.WaitAsync(ct);
        try
        {
            run.LastActivity = DateTime.UtcNow;
            // A finished run answers with an empty step, so nothing is recorded and no counts or
            // department lookup happen. The run stays held until End or Prune removes it.
            if (run.State.Finished) return Turn(run, new BotFlowStep(), null);

            var input = BotFlowEngine.CleanInput(message);
            // Blank input after cleaning is still passed to the engine, but no empty line is added
            // to the transcript.
            if (input.Length > 0) AddLine(run, "user", input);

            var step = await BotFlowEngine.ContinueAsync(run.Graph, run.State, input, run.Visitor, effects, ct);
            return await CompleteAsync(run, step, effects, ct);
        }
        finally { run.Lock.Release(); }
    }

    /// <summary>Re-check the bot while the visitor is waiting.</summary>
    public async Task<BotFlowTurn?> PollAsync(string visitorId, IBotFlowEffects effects, CancellationToken ct)
    {
        if (!_runs.TryGetValue(visitorId, out var run)) return null;

        await run.Lock.WaitAsync(ct);
        try
        {
            run.LastActivity = DateTime.UtcNow;
            var step = await BotFlowEngine.PollAsync(run.Graph, run.State, run.Visitor, effects, ct);
            return await CompleteAsync(run, step, effects, ct);
        }
        finally { run.Lock.Release(); }
    }

    /// <summary>
    /// A snapshot of the run, for the diagnostics panel.
    /// </summary>
    public BotFlowRunSnapshot? Snapshot(string visitorId)
    {
        if (!_runs.TryGetValue(visitorId, out var run)) return null;

        // The transcript list doubles as the lock for both Transcript and Notes. AddLine and the
        // note drain lock the same object, so copies taken here are never half-written. State is
        // not covered by this lock and can change while a step runs.
        lock (run.Transcript)
        {
            var state = run.State;
            return new BotFlowRunSnapshot(
                run.FlowId,
                run.Version,
                state.Status,
                run.Transcript.ToList(),
                new BotFlowHandoffData
                {
                    Labels = state.Labels.ToList(),
                    Attributes = new Dictionary<string, string>(state.Attributes, StringComparer.Ordinal),
                    DepartmentId = state.DepartmentId,
                    TeamId = state.TeamId
                },
                run.Notes.ToList());
        }
    }

    /// <summary>
    /// Forget the run once the conversation is over.
    /// </summary>
    public void End(string visitorId)
    {
        _runs.TryRemove(visitorId, out _);
    }

    /// <summary>How many runs are currently held. Exposed for tests and diagnostics.</summary>
    public int RunCount => _runs.Count;

    /// <summary>
    /// Wraps the host's AI and action services so a feature the plan no longer
    /// includes degrades rather than running.
    /// </summary>
    public IBotFlowEffects Gated(IBotFlowEffects inner) => new GatedEffects(inner, _gate);

    /// <summary>
    /// Never runs anything the plan has switched off: an AI answer falls back to
    /// handing the visitor to the team, and an action fails. Declining a pending
    /// action is always passed through. Without a gate everything is allowed.
    /// </summary>
    private sealed class GatedEffects : IBotFlowEffects, IBotFlowNoteSource
    {
        private readonly IBotFlowEffects _inner;
        private readonly SelriTo.Core.Licensing.IFeatureGate? _gate;

        public GatedEffects(IBotFlowEffects inner, SelriTo.Core.Licensing.IFeatureGate? gate)
        {
            _inner = inner;
            _gate = gate;
        }

        /// <summary>
        /// A missing gate yields null, which is not false, so every feature is allowed. Only an
        /// explicit false from IsEnabled blocks.
        /// </summary>
        private bool Allowed(SelriTo.Core.Licensing.PaidFeature f) => _gate?.IsEnabled(f) != false;

        public Task<BotFlowAiAnswer> AnswerAsync(string question, CancellationToken ct)
            => Allowed(SelriTo.Core.Licensing.PaidFeature.AiAssistant)
                ? _inner.AnswerAsync(question, ct)
                : Task.FromResult(new BotFlowAiAnswer(
                    "Let me connect you with our team.", true));

        public Task<BotFlowActionOutcome> RunActionAsync(
            string action, IReadOnlyDictionary<string, string> arguments, CancellationToken ct)
            => Allowed(SelriTo.Core.Licensing.PaidFeature.KnowledgeActions)
                ? _inner.RunActionAsync(action, arguments, ct)
                : Task.FromResult(new BotFlowActionOutcome("failed", null, null));

        /// <summary>
        /// Declining (confirm false) always goes to the inner service so a pending action can be
        /// dismissed even after the plan drops actions. Confirming while the feature is off yields
        /// a "failed" outcome instead.
        /// </summary>
        public Task<BotFlowActionOutcome> ConfirmActionAsync(int runId, bool confirm, CancellationToken ct)
            => Allowed(SelriTo.Core.Licensing.PaidFeature.KnowledgeActions) || !confirm
                ? _inner.ConfirmActionAsync(runId, confirm, ct)
                : Task.FromResult(new BotFlowActionOutcome("failed", null, null));

        /// <summary>
        /// Polling is never gated, so an action already started before the plan changed can still
        /// report its result.
        /// </summary>
        public Task<BotFlowActionOutcome> PollActionAsync(int runId, CancellationToken ct)
            => _inner.PollActionAsync(runId, ct);

        /// <summary>
        /// Notes come only from an inner source that implements IBotFlowNoteSource; otherwise the
        /// drain is empty.
        /// </summary>
        public List<string> DrainNotes()
            => _inner is IBotFlowNoteSource s ? s.DrainNotes() : new List<string>();
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    private async Task<ActiveFlow?> ActiveAsync(CancellationToken ct)
    {
        lock (_activeLock)
        {
            // A cached null is returned as well, so "no published flow" and "load failed" are both
            // remembered for the full cache window rather than retried on every call.
            if (DateTime.UtcNow < _activeUntil) return _active;
        }

        ActiveFlow? resolved = null;
        try
        {
            using var scope = _scopes.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IBotFlowRepository>();
            var root = await repo.GetActiveAsync(ct);

            if (root?.PublishedVersion is { } v)
            {
                var version = await repo.GetVersionAsync(root.BotFlowId, v, ct);
                var graph = version is null ? null : BotFlowGraph.Parse(version.GraphJson, out _);
                if (graph is not null) resolved = new ActiveFlow(root.BotFlowId, v, graph);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not load the active bot flow.");
        }

        // Reached on failure too, so a database error caches null for ActiveCacheFor and bot runs
        // stop starting for those seconds instead of hammering the database. A call that started
        // before Invalidate can still finish here and store the flow it read.
        lock (_activeLock)
        {
            _active = resolved;
            _activeUntil = DateTime.UtcNow + ActiveCacheFor;
        }
        return resolved;
    }

    private async Task<BotFlowTurn> CompleteAsync(Run run, BotFlowStep step, IBotFlowEffects effects, CancellationToken ct)
    {
        foreach (var message in step.Messages)
        {
            // Record the human text — what a person would read — not the interactive
            // payload, so the diagnostics panel and the visitor see the same words.
            var interactive = message.InteractiveJson is null
                ? null
                : SelriTo.Core.Conversations.InteractiveMessage.Parse(message.InteractiveJson, out _);
            AddLine(run, "assistant", interactive?.FallbackText() ?? message.Text);
        }

        // "Activity" notes (AI/action/email outcomes) ride along in the same turn as
        // the conversation, so a poll or a run from the designer both still see them.
        if (effects is IBotFlowNoteSource source)
        {
            // Notes share the transcript lock so Snapshot copies a consistent pair. Each note is
            // cut to 4000 characters and the oldest is dropped past MaxNotes.
            lock (run.Transcript)
            {
                foreach (var note in source.DrainNotes())
                {
                    run.Notes.Add(note.Length <= 4000 ? note : note.Substring(0, 4000));
                    if (run.Notes.Count > MaxNotes) run.Notes.RemoveAt(0);
                }
            }
        }

        // Best effort — the statistics must never affect the conversation.
        if (step.FirstReached.Count > 0 || step.FirstLeft.Count > 0)
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<IBotFlowRepository>();
                await repo.AddNodeCountsAsync(run.FlowId, run.Version, step.FirstReached, step.FirstLeft, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not record bot flow counts.");
            }
        }

        // Resolve the department at the point the step ended, and only for a
        // handoff.
        string? department = null;
        // The name is looked up only when the step ended in handoff with a department set. A
        // failed or missing lookup leaves it null and the handoff still goes ahead.
        if (run.State.Status == "handoff" && run.State.DepartmentId is { } did)
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var deps = scope.ServiceProvider.GetRequiredService<SelriTo.Core.Interfaces.IDepartmentRepository>();
                department = (await deps.GetByIdAsync(did, ct))?.DepartmentName;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not read the bot flow's department.");
            }
        }

        return Turn(run, step, department);
    }

    private static BotFlowTurn Turn(Run run, BotFlowStep step, string? department)
    {
        var s = run.State;
        var handoff = s.Status == "handoff";

        // A value only counts if an input step actually asked for it, so look for
        // the question rather than assuming any variable means the flow's.
        string? FindVar(Func<SelriTo.Core.BotFlows.BotFlowNode, bool> which) =>
            run.Graph.Nodes
               .Where(n => n.Type == "input" && which(n) && n.Variable is not null)
               .Select(n => s.Vars.TryGetValue(n.Variable!, out var v) ? v : null)
               .FirstOrDefault(v => v is not null);

        return new BotFlowTurn
        {
            FlowId = run.FlowId,
            Version = run.Version,
            // Trimmed and nulled when blank, so the widget can rely on a null
            // BotName meaning no name was set.
            BotName = string.IsNullOrWhiteSpace(run.Graph.BotName) ? null : run.Graph.BotName.Trim(),
            Status = s.Status,
            Messages = step.Messages.ToList(),
            WaitingActionId = s.Status == "waiting_action" ? s.ActionRunId : null,
            DepartmentName = handoff ? department : null,
            // Only passed on with a handoff.
            Email = handoff ? FindVar(n => n.InputType == "email") : null,
            Name = handoff ? FindVar(n => n.Variable is "name" or "full_name" or "first_name") : null,
            Visited = step.Visited.ToList()
        };
    }

    private static void AddLine(Run run, string role, string content)
    {
        lock (run.Transcript)
        {
            run.Transcript.Add(new BotFlowTranscriptLine(
                role, content.Length <= 4000 ? content : content[..4000], DateTime.UtcNow));
            if (run.Transcript.Count > MaxTranscript)
                run.Transcript.RemoveAt(0);
        }
    }

    /// <summary>
    /// Drop runs that have gone quiet, then — if the hard cap is still exceeded —
    /// the oldest of the rest.
    ///
    /// Two passes because they protect against different things: the first keeps
    /// a quiet site's run count near zero, the second is what stops a busy one
    /// from growing without bound. Removed runs are simply gone; a visitor who
    /// then messages again starts a fresh run from the flow's start node, which is
    /// the same behaviour a process restart produces.
    ///
    /// Scanning the dictionary is linear in runs, but it only happens when a run is
    /// created — not on every message.
    /// </summary>
    private void Prune(DateTime now)
    {
        var cutoff = now - StaleRunAge;
        // Removing while enumerating is allowed on a ConcurrentDictionary. The enumeration is not
        // a snapshot, so runs added or touched during the scan may or may not be seen.
        foreach (var kv in _runs)
            if (kv.Value.LastActivity < cutoff) _runs.TryRemove(kv.Key, out _);

        var excess = _runs.Count - MaxRuns;
        if (excess <= 0) return;

        // Takes one more than the excess, so a full dictionary ends one below MaxRuns. With 2003
        // runs left after the quiet pass, excess is 3 and the four oldest by LastActivity go. Runs
        // that are still being worked on are removed too, and a removed run is not stopped: a step
        // holding its lock finishes against an object no longer in the dictionary.
        foreach (var kv in _runs.OrderBy(kv => kv.Value.LastActivity).Take(excess + 1))
            _runs.TryRemove(kv.Key, out _);
    }

    private readonly ConcurrentDictionary<string, Run> _runs = new(StringComparer.Ordinal);

    private sealed class Run
    {
        public required int FlowId { get; init; }
        public required int Version { get; init; }
        public required BotFlowGraph Graph { get; init; }
        public required BotFlowVisitor Visitor { get; init; }
        public BotFlowRunState State { get; set; } = new();
        public List<BotFlowTranscriptLine> Transcript { get; } = new();
        /// <summary>Short human "Activity" notes (what the bot did, and when), kept on the conversation.</summary>
        public List<string> Notes { get; } = new();

        /// <summary>
        /// When this run last did anything — a message, a poll, or being created.
        /// Read by Prune to decide whether a run has been abandoned. Starts at
        /// creation so a flow that never reaches a node that talks back is still
        /// reclaimable rather than living forever.
        /// </summary>
        public DateTime LastActivity { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Serialises steps for this visitor. See the class summary for why this
        /// cannot rely on there being one message in flight.
        /// </summary>
        public SemaphoreSlim Lock { get; } = new(1, 1);
    }
}
