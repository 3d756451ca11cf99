using SelriTo.Core.BotFlows;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;

namespace SelriTo.Web.BotFlows;

/// <summary>
/// Everything the builder needs behind the REST endpoints.
///
/// A flow is saved twice in its life — first as the <b>draft</b> the builder is editing, later as a
/// numbered <b>version</b> that handlers can actually run. Publishing copies the one into the other,
/// so a sysadmin can keep editing without touching what is live. The draft is plain JSON the builder
/// produced, and its shape is checked through BotFlowGraph.Parse.
/// </summary>
public sealed class BotFlowService
{
    /// <summary>Upper bound on how many flows can exist.</summary>
    public const int MaxFlows = 50;
    public const int MaxNameLength = 100;

    private readonly IBotFlowRepository _repo;
    private readonly IDepartmentRepository _departments;
    private readonly ITeamRepository _teams;
    private readonly IConversationRepository _conversations;
    private readonly IAiCopilotRepository _ai;
    private readonly IFeatureGate _gate;
    private readonly BotFlowRuntime _runtime;

    public BotFlowService(
        IBotFlowRepository repo,
        IDepartmentRepository departments,
        ITeamRepository teams,
        IConversationRepository conversations,
        IAiCopilotRepository ai,
        IFeatureGate gate,
        BotFlowRuntime runtime = null)
    {
        _repo = repo;
        _departments = departments;
        _teams = teams;
        _conversations = conversations;
        _ai = ai;
        _gate = gate;
        _runtime = runtime;
    }

    public Task<IReadOnlyList<BotFlow>> ListAsync(CancellationToken ct)
        => _repo.GetAllAsync(ct);

    public Task<BotFlow> GetAsync(int id, CancellationToken ct)
        => _repo.GetAsync(id, ct);

    public Task<IReadOnlyList<BotFlowVersion>> VersionsAsync(int id, CancellationToken ct)
        => _repo.GetVersionsAsync(id, ct);

    public Task<BotFlowVersion> VersionAsync(int id, int version, CancellationToken ct)
        => _repo.GetVersionAsync(id, version, ct);

    /// <summary>
    /// Every selectable value, read from the tables the rest of the admin uses — departments and
    /// teams for routing, the enabled actions and the labels. Nothing is hard-coded, and the gated
    /// AI capabilities arrive as flags.
    /// </summary>
    public async Task<BotFlowReferences> ReferencesAsync(CancellationToken ct)
    {
        var departments = await _departments.GetAllAsync(ct);
        var teams = await _teams.GetAllAsync(ct);
        var labels = await _conversations.GetLabelsAsync(ct);
        var tools = await _ai.GetToolsAsync(ct);

        return new BotFlowReferences
        {
            Departments = departments.Select(d => d.DepartmentId).ToHashSet(),
            Teams = teams.Select(t => t.Team.TeamId).ToHashSet(),
            Labels = labels.Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase),
            Actions = tools.Where(t => t.Enabled).Select(t => t.Name).ToHashSet(StringComparer.Ordinal),
            AiAssistantAllowed = _gate.IsEnabled(PaidFeature.AiCopilot),
            AiActionsAllowed = _gate.IsEnabled(PaidFeature.AiCopilotActions),
        };
    }

    public async Task<IReadOnlyList<BotFlowIssue>> ValidateAsync(BotFlowGraph graph, CancellationToken ct)
    {
        // References are read fresh on every validation, so a draft can gain issues when a
        // department, team, label or tool is removed later.
        var refs = await ReferencesAsync(ct);
        return BotFlowValidator.Validate(graph, refs);
    }

    private static string CleanName(string name, out string error)
    {
        error = null;
        // The length limit applies after trimming, so surrounding spaces never count. Null, empty
        // or all-space names are refused.
        var n = name?.Trim();
        if (string.IsNullOrEmpty(n) || n.Length > MaxNameLength)
        {
            error = $"A flow needs a name of 1 to {MaxNameLength} characters.";
            return null;
        }
        return n;
    }

    /// <summary>A new flow, starting from the anchored skeleton when no graph is supplied.</summary>
    public async Task<BotFlowSaveResult> CreateAsync(
        string name, string graphJson, string actor, CancellationToken ct)
    {
        var cleanName = CleanName(name, out var nameError);
        if (cleanName == null)
            return new BotFlowSaveResult(null, Array.Empty<BotFlowIssue>(), nameError);

        // The limit counts every stored flow, including ones never published.
        var existing = await _repo.GetAllAsync(ct);
        if (existing.Count >= MaxFlows)
            return new BotFlowSaveResult(null, Array.Empty<BotFlowIssue>(), $"There can be at most {MaxFlows} flows.");

        BotFlowGraph graph;
        // Blank or whitespace JSON means the starter skeleton; anything else must parse or nothing
        // is created.
        if (string.IsNullOrWhiteSpace(graphJson))
            graph = BotFlowGraph.Starter();
        else
        {
            graph = BotFlowGraph.Parse(graphJson, out var parseError);
            if (graph == null)
                return new BotFlowSaveResult(null, Array.Empty<BotFlowIssue>(), parseError);
        }

        var now = DateTime.UtcNow;
        var flow = await _repo.CreateAsync(new BotFlow
        {
            Name = cleanName,
            DraftJson = graph.ToJson(),
            CreatedAt = now,
            UpdatedAt = now,
            UpdatedBy = Actor(actor),
        }, ct);

        // Saving is allowed to fail validation — the designer is half-way through wiring it — but
        // the answer comes back in the same round trip instead of from a second call.
        var issues = await ValidateAsync(graph, ct);
        return new BotFlowSaveResult(flow, issues);
    }

    /// <summary>Rename, replace the graph, or both. Neither part touches what is live.</summary>
    public async Task<BotFlowSaveResult> SaveDraftAsync(
        int id, string name, string graphJson, string actor, CancellationToken ct)
    {
        var flow = await _repo.GetAsync(id, ct);
        if (flow == null)
            return new BotFlowSaveResult(null, Array.Empty<BotFlowIssue>(), "No such flow.", NotFound: true);

        // A null name keeps the current one, while an empty or blank name is rejected by
        // CleanName.
        if (name != null)
        {
            var cleanName = CleanName(name, out var nameError);
            if (cleanName == null)
                return new BotFlowSaveResult(null, Array.Empty<BotFlowIssue>(), nameError);
            flow.Name = cleanName;
        }

        // With no new graph the existing draft is parsed again, so a rename still normalises it
        // and returns fresh issues.
        var raw = graphJson ?? flow.DraftJson;
        var graph = BotFlowGraph.Parse(raw, out var parseError);
        if (graph == null)
            return new BotFlowSaveResult(null, Array.Empty<BotFlowIssue>(), parseError);

        // The draft is always stored in the graph's own serialised form, never the raw text the
        // builder sent.
        flow.DraftJson = graph.ToJson();
        flow.UpdatedAt = DateTime.UtcNow;
        flow.UpdatedBy = Actor(actor);

        // The draft is saved before validation, so the response carries issues for what was just
        // stored.
        await _repo.UpdateAsync(flow, ct);
        var issues = await ValidateAsync(graph, ct);
        return new BotFlowSaveResult(flow, issues);
    }

    /// <summary>
    /// Freeze the draft as the next immutable version. Refuses an erroring graph — a version is what
    /// the engine runs, so it has to be valid — and hands back every issue rather than only the first,
    /// which is what the builder lists until the flow has no errors left.
    /// </summary>
    public async Task<BotFlowPublishResult> PublishAsync(int id, string actor, CancellationToken ct)
    {
        var flow = await _repo.GetAsync(id, ct);
        if (flow == null)
            return new BotFlowPublishResult(null, Array.Empty<BotFlowIssue>(), "No such flow.", NotFound: true);

        var graph = BotFlowGraph.Parse(flow.DraftJson, out var parseError);
        if (graph == null)
            return new BotFlowPublishResult(null, Array.Empty<BotFlowIssue>(), parseError);

        var issues = await ValidateAsync(graph, ct);
        // Any returned issue blocks publishing, and the whole list goes back with the message.
        if (issues.Count > 0)
            return new BotFlowPublishResult(null, issues, "Fix the problems listed before publishing.");

        // The normalised ToJson output is frozen, not the stored draft text as-is.
        var version = await _repo.PublishAsync(id, graph.ToJson(), Actor(actor), DateTime.UtcNow, ct);
        // Invalidated only after the version is stored, so a refused publish leaves the runtime
        // untouched.
        _runtime?.Invalidate();
        return new BotFlowPublishResult(version, issues);
    }

    /// <summary>
    /// Switch the live flow, or turn the live one off. Switching on requires a published version;
    /// turning off only clears the active flow when this one is it.
    /// </summary>
    public async Task<string> SetActiveAsync(int id, bool active, CancellationToken ct)
    {
        var flow = await _repo.GetAsync(id, ct);
        if (flow == null) return "No such flow.";

        if (active)
        {
            if (flow.PublishedVersion == null)
                return "Publish the flow before switching it on.";
            await _repo.SetActiveAsync(id, ct);
        }
        else if (flow.IsActive)
        {
            await _repo.SetActiveAsync(null, ct);
        }

        // The runtime is optional and is null when not supplied, in which case nothing is
        // invalidated. Otherwise it is invalidated after every switch, including a no-op one.
        _runtime?.Invalidate();
        // A null return means success; any string is the message to show.
        return null;
    }

    public async Task<bool> DeleteAsync(int id, CancellationToken ct)
    {
        // The runtime is invalidated whether or not a flow was removed.
        var removed = await _repo.DeleteAsync(id, ct);
        _runtime?.Invalidate();
        return removed;
    }

    /// <summary>How many conversations reached each node of a version, how many continued from it,
    /// and how many stopped at a non-terminal node.</summary>
    public async Task<IReadOnlyList<BotFlowNodeCount>> StatsAsync(
        int id, int version, CancellationToken ct)
    {
        // ToDictionary throws if the repository returns two rows for the same node id.
        var rows = (await _repo.GetNodeStatsAsync(id, version, ct))
            .ToDictionary(r => r.NodeId, r => r, StringComparer.Ordinal);

        var stored = await _repo.GetVersionAsync(id, version, ct);
        // With no stored version, or a graph that no longer parses, the node list falls back to
        // whatever ids have stat rows, sorted ordinally and all treated as non-terminal, so counts
        // still show for a removed version.
        var graphNodes = (stored == null ? null : BotFlowGraph.Parse(stored.GraphJson, out _))
            ?.Nodes
            .Select(n => (n.Id, Terminal: BotFlowNodeTypes.IsTerminal(n.Type)))
            .ToList()
            ?? rows.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => (k, false)).ToList();

        // Nodes come in graph order, and a node with no stat row reports zeros. Stopped is reached
        // minus continued, floored at zero and forced to zero for terminal nodes: reached 10,
        // continued 7 gives 3 stopped, and reached 4, continued 6 gives 0.
        return graphNodes.Select(n =>
        {
            rows.TryGetValue(n.Id, out var row);
            var reached = row?.Reached ?? 0;
            var continued = row?.Continued ?? 0;
            return new BotFlowNodeCount(
                n.Id,
                reached,
                continued,
                n.Terminal ? 0 : Math.Max(0, reached - continued));
        }).ToList();
    }

    /// <summary>
    /// A blank actor is recorded as "admin", and a longer one is cut to its first 50 characters.
    /// </summary>
    private static string Actor(string actor)
        => string.IsNullOrWhiteSpace(actor) ? "admin" : (actor.Length > 50 ? actor[..50] : actor);
}
