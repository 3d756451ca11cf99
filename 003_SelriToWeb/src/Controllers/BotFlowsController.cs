using System.Security.Claims;
using System.Text.Json;
using SelriTo.Core.BotFlows;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.BotFlows;
using SelriTo.Web.Services;
using SelriTo.Web.Services.Ai;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The Admin <b>bot flow builder</b> API.
/// </summary>
/// <remarks>
/// <para>A flow is a node graph a visitor walks through, editable from the Admin Panel.
/// <c>POST /api/v1/bot-flows/{id}/publish</c> validates the draft and stores it as a
/// numbered version. Publishing a flow that needs a paid feature the plan lacks is
/// refused with the standard upgrade response.</para>
/// </remarks>
[ApiController, Route("api/v1/bot-flows"), Authorize(Roles = "Admin")]
public class BotFlowsController : ControllerBase
{
    /// <summary>
    /// Web defaults match camelCase property names case-insensitively, matching how the editor
    /// sends run state.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly BotFlowService _flows;
    private readonly AuditLogService _audit;

    public BotFlowsController(BotFlowService flows, AuditLogService audit)
    {
        _flows = flows;
        _audit = audit;
    }

    /// <summary>
    /// Prefers the user id claim, then the identity name; "admin" is used only when neither is
    /// present, so audit and updatedBy entries always have an actor.
    /// </summary>
    private string Actor => User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? User.Identity?.Name ?? "admin";

    /// <summary>The deployment's flows, as summaries.</summary>
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var flows = await _flows.ListAsync(ct);
        return Ok(flows.Select(Summary));
    }

    /// <summary>
    /// Things a flow can reference, so the editor's dropdowns offer only names that exist --
    /// departments, teams, labels and enabled AI tools, where departments and teams come as
    /// <c>{id, name}</c>. It also reports whether this deployment may use an assistant and
    /// actions, so the editor can hide node types the server would refuse.
    /// </summary>
    [HttpGet("references")]
    public async Task<IActionResult> References(
        [FromServices] IDepartmentRepository departments,
        [FromServices] ITeamRepository teams,
        [FromServices] IConversationRepository conversations,
        [FromServices] IAiCopilotRepository ai,
        CancellationToken ct)
    {
        var refs = await _flows.ReferencesAsync(ct);
        var departmentList = await departments.GetAllAsync(ct);
        var teamList = await teams.GetAllAsync(ct);
        var labels = await conversations.GetLabelsAsync(ct);
        var tools = await ai.GetToolsAsync(ct);

        return Ok(new
        {
            departments = departmentList.Select(d => new { id = d.DepartmentId, name = d.DepartmentName }),
            teams = teamList.Select(t => new { id = t.Team.TeamId, name = t.Team.Name }),
            labels = labels.Select(l => l.Name),
            // Only enabled tools are offered, each with its own approval mode.
            aiTools = tools.Where(t => t.Enabled)
                .Select(t => new
                {
                    name = t.Name,
                    approval = t.ApprovalMode,
                    // Its parameter names, so the editor can lay out an input per parameter.
                    @params = (AiToolService.ParamsOf(t) ?? new List<AiActionParam>()).Select(p => p.Name)
                }),
            // Whether the assistant and action node types are allowed on this deployment.
            aiAssistantAllowed = refs.AiAssistantAllowed,
            aiActionsAllowed = refs.AiActionsAllowed,
            nodeTypes = BotFlowNodeTypes.All,
            inputTypes = BotFlowInputTypes.All,
            fields = BotFlowFields.Attributes,
            builtIn = BotFlowNames.BuiltIn,
            maxNodes = 100,
        });
    }

    /// <summary>One flow, with its whole draft.</summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id, CancellationToken ct)
    {
        var flow = await _flows.GetAsync(id, ct);
        if (flow is null) return NotFound(new { error = "No such flow." });
        // A draft that does not parse still returns 200 with no issues; GraphObject then gives a
        // null graph if the text is not JSON at all.
        var graph = BotFlowGraph.Parse(flow.DraftJson, out _);
        var issues = graph is null
            ? Array.Empty<BotFlowIssue>()
            : await _flows.ValidateAsync(graph, ct);
        return Ok(new { flow = Summary(flow), graph = GraphObject(flow.DraftJson), issues = Issues(issues) });
    }

    /// <summary>Create a blank flow, or from a given graph.</summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] FlowRequest? req, CancellationToken ct)
    {
        // A null body creates a flow with no name and no graph, and the service decides what a
        // blank flow looks like.
        var result = await _flows.CreateAsync(req?.Name, RawGraph(req?.Graph), Actor, ct);
        if (result.Flow is null) return BadRequest(new { error = result.Error });
        await _audit.RecordAsync(HttpContext, "bot-flow.create",
            $"{result.Flow.BotFlowId}:{result.Flow.Name}", null, ct);
        return Ok(new { flow = Summary(result.Flow), graph = GraphObject(result.Flow.DraftJson), issues = Issues(result.Issues) });
    }

    /// <summary>
    /// Save the draft, a rename, or both. The problems found in the graph are returned --
    /// a draft may be incomplete.
    /// </summary>
    [HttpPut("{id:int}")]
    public async Task<IActionResult> SaveDraft(int id, [FromBody] FlowRequest? req, CancellationToken ct)
    {
        var rawGraph = RawGraph(req?.Graph);
        // A rename alone or a graph alone is allowed; only when both are missing is the request
        // refused. A graph that is not a JSON object counts as missing.
        if (rawGraph is null && req?.Name is null)
            return BadRequest(new { error = "Send a name or a graph." });

        var result = await _flows.SaveDraftAsync(id, req?.Name, rawGraph, Actor, ct);
        if (result.NotFound) return NotFound(new { error = result.Error });
        if (result.Flow is null) return BadRequest(new { error = result.Error });

        await _audit.RecordAsync(HttpContext, "bot-flow.save",
            $"{id}:{result.Flow.Name}", $"problems={result.Issues.Count}", ct);
        return Ok(new { flow = Summary(result.Flow), graph = GraphObject(result.Flow.DraftJson), issues = Issues(result.Issues) });
    }

    /// <summary>Validate a graph without saving it, so the editor can show problems as they are made.</summary>
    [HttpPost("validate")]
    public async Task<IActionResult> Validate([FromBody] FlowRequest? req, CancellationToken ct)
    {
        var graph = BotFlowGraph.Parse(RawGraph(req?.Graph), out var parseError);
        if (graph is null) return BadRequest(new { error = parseError });
        return Ok(new { issues = Issues(await _flows.ValidateAsync(graph, ct)) });
    }

    /// <summary>Validate the draft and publish it as the next version.</summary>
    [HttpPost("{id:int}/publish")]
    public async Task<IActionResult> Publish(int id, CancellationToken ct)
    {
        var result = await _flows.PublishAsync(id, Actor, ct);
        if (result.NotFound) return NotFound(new { error = result.Error });
        if (result.Version is null)
        {
            // A draft whose only problem is a paid feature gets the standard refusal
            // shape, so the Admin Panel opens its upgrade dialog instead of a
            // generic error. Anything else is the admin's to fix, and its
            // problems are returned in full.
            var paid = result.Issues.FirstOrDefault(i => i.Code == "requires_premium");
            // The 402 is sent only when every issue is requires_premium; a single other problem
            // turns the whole answer into a 400 with all issues listed, paid ones included.
            if (paid is not null && result.Issues.All(i => i.Code == "requires_premium"))
            {
                // The feature is picked by looking for "ai_actions" in the issue text, so wording
                // a paid-feature message differently changes which upgrade the Admin Panel is
                // asked to show. Any other text falls back to BotFlows.
                var wanted = paid.Message.Contains("ai_actions") ? PaidFeature.AiActions : PaidFeature.BotFlows;
                return StatusCode(StatusCodes.Status402PaymentRequired, new
                {
                    error = PlanFeatures.RefusalMessage(wanted),
                    code = PlanFeatures.RefusalCode(wanted),
                    feature = PlanFeatures.Get(wanted).Key,
                    issues = Issues(result.Issues),
                });
            }
            return BadRequest(new { error = result.Error, issues = Issues(result.Issues) });
        }

        await _audit.RecordAsync(HttpContext, "bot-flow.publish", id.ToString(), $"version={result.Version}", ct);
        return Ok(new { version = result.Version });
    }

    /// <summary>Switch a flow on or off.</summary>
    [HttpPost("{id:int}/active")]
    public async Task<IActionResult> SetActive(int id, [FromBody] ActiveRequest? req, CancellationToken ct)
    {
        // A missing body or a missing Active field switches the flow off.
        var active = req?.Active == true;
        var error = await _flows.SetActiveAsync(id, active, ct);
        // Not-found is recognised by comparing the exact error text, so the service's message and
        // this literal must stay identical or the 404 becomes a 400.
        if (error == "No such flow.") return NotFound(new { error });
        if (error is not null) return BadRequest(new { error });
        await _audit.RecordAsync(HttpContext, active ? "bot-flow.activate" : "bot-flow.deactivate",
            id.ToString(), null, ct);
        return Ok(new { active });
    }

    /// <summary>Delete a flow.</summary>
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        if (!await _flows.DeleteAsync(id, ct)) return NotFound(new { error = "No such flow." });
        await _audit.RecordAsync(HttpContext, "bot-flow.delete", id.ToString(), null, ct);
        return NoContent();
    }

    /// <summary>A flow's published versions.</summary>
    [HttpGet("{id:int}/versions")]
    public async Task<IActionResult> Versions(int id, CancellationToken ct)
    {
        var versions = await _flows.VersionsAsync(id, ct);
        return Ok(versions.Select(v => new
        {
            v.Version,
            PublishedAt = DateTime.SpecifyKind(v.PublishedAt, DateTimeKind.Utc),
            v.PublishedBy
        }));
    }

    /// <summary>One published version's graph, read-only.</summary>
    [HttpGet("{id:int}/versions/{version:int}")]
    public async Task<IActionResult> Version(int id, int version, CancellationToken ct)
    {
        var v = await _flows.VersionAsync(id, version, ct);
        if (v is null) return NotFound(new { error = "No such version." });
        return Ok(new
        {
            v.Version,
            PublishedAt = DateTime.SpecifyKind(v.PublishedAt, DateTimeKind.Utc),
            graph = GraphObject(v.GraphJson)
        });
    }

    /// <summary>Per-step reach, continuation and drop-off for one version.</summary>
    [HttpGet("{id:int}/stats")]
    public async Task<IActionResult> Stats(int id, [FromQuery] int? version, CancellationToken ct)
    {
        var flow = await _flows.GetAsync(id, ct);
        if (flow is null) return NotFound(new { error = "No such flow." });

        // The resolved version drives both the query and the answer.
        var resolved = version ?? flow.PublishedVersion;
        // With no version asked for and nothing published, the answer is an empty node list with a
        // null version rather than a 404, so the editor can show a flow that was never published.
        if (resolved is null) return Ok(new { version = (int?)null, nodes = Array.Empty<object>() });

        var stats = await _flows.StatsAsync(id, resolved.Value, ct);
        return Ok(new
        {
            version = (int?)resolved,
            nodes = stats.Select(s => new { nodeId = s.NodeId, reached = s.Reached, continued = s.Continued, dropped = s.Dropped }),
        });
    }

    /// <summary>
    /// Step a graph through with a given input and visitor. Nothing is saved, so the editor
    /// can show what a change does before it is stored.
    /// </summary>
    [HttpPost("simulate")]
    public async Task<IActionResult> Simulate([FromBody] SimulateRequest? req, CancellationToken ct)
    {
        var graph = BotFlowGraph.Parse(RawGraph(req?.Graph), out var parseError);
        if (graph is null) return BadRequest(new { error = parseError });
        // The same 100-step ceiling the references endpoint reports as maxNodes; the two numbers
        // are written separately and must be kept equal.
        if (graph.Nodes.Count > BotFlowValidator.MaxNodes)
            return BadRequest(new { error = $"A flow has at most {BotFlowValidator.MaxNodes} steps." });

        BotFlowRunState? state = null;
        // Only a JSON object is taken as prior state. Any other kind, or a body that fails to
        // deserialize, starts the run fresh instead of failing the request.
        if (req?.State is { ValueKind: JsonValueKind.Object } raw)
        {
            // Client-sent state goes through Sanitize before the simulator uses it.
            try { state = BotFlowSimulator.Sanitize(JsonSerializer.Deserialize<BotFlowRunState>(raw.GetRawText(), Json)); }
            catch (JsonException) { state = null; }
        }

        // A missing visitor becomes one with all defaults, so the simulator always gets a visitor.
        // Each text field is clipped to a fixed length, e.g. a 600-character page becomes its
        // first 500.
        var v = req?.Visitor ?? new SimVisitor();
        var visitor = new BotFlowVisitor
        {
            Name = Clip(v.Name, 100),
            Page = Clip(v.Page, 500),
            Country = Clip(v.Country, 8),
            Language = Clip(v.Language, 20),
            Department = Clip(v.Department, 100),
            Returning = v.Returning,
            CartValue = v.CartValue,
            CartItems = v.CartItems,
        };

        // req! is not null-checked: a null body has no Graph, so Parse above fails first and this
        // line is only reached with a request present. Input is cut to 500 characters before the
        // simulator sees it.
        var result = await BotFlowSimulator.RunAsync(graph, state, Clip(req!.Input, 500),
            visitor, req.ActionOutcome, ct);
        return Ok(new
        {
            state = result.State,
            status = result.State.Status,
            messages = result.Messages.Select(m => new
            {
                nodeId = m.NodeId,
                text = m.Text,
                interactive = m.InteractiveJson is null ? null : GraphObject(m.InteractiveJson),
            }),
            visited = result.Visited,
            path = result.Path,
            vars = result.State.Vars,
            labels = result.State.Labels,
            attributes = result.State.Attributes,
            departmentId = result.State.DepartmentId,
            teamId = result.State.TeamId,
        });
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so a cut can split a surrogate pair; null passes through
    /// unchanged.
    /// </summary>
    private static string? Clip(string? s, int max) =>
        s is null ? null : (s.Length <= max ? s : s[..max]);

    private static object Summary(BotFlow f) => new
    {
        id = f.BotFlowId,
        name = f.Name,
        active = f.IsActive,
        publishedVersion = f.PublishedVersion,
        updatedAt = DateTime.SpecifyKind(f.UpdatedAt, DateTimeKind.Utc),
        updatedBy = f.UpdatedBy,
    };

    private static object Issues(IEnumerable<BotFlowIssue> issues) =>
        issues.Select(i => new { nodeId = i.NodeId, code = i.Code, message = i.Message });

    /// <summary>A stored graph as structured JSON for the response, not a re-serialised copy.</summary>
    private static object? GraphObject(string json)
    {
        // Deserializing to JsonElement returns the stored text as nested JSON in the response
        // instead of a quoted string. Invalid JSON yields null and not an error.
        try { return JsonSerializer.Deserialize<JsonElement>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The graph as its original JSON text, ready for parsing and storage.</summary>
    private static string? RawGraph(JsonElement? graph) =>
        graph is { ValueKind: JsonValueKind.Object } g ? g.GetRawText() : null;

    public sealed class FlowRequest
    {
        public string? Name { get; set; }
        public JsonElement? Graph { get; set; }
    }

    public sealed class ActiveRequest { public bool Active { get; set; } }

    public sealed class SimulateRequest
    {
        public JsonElement? Graph { get; set; }
        public JsonElement? State { get; set; }
        public string? Input { get; set; }
        public SimVisitor? Visitor { get; set; }
        public string? ActionOutcome { get; set; }
    }

    public sealed class SimVisitor
    {
        public string? Name { get; set; }
        public string? Page { get; set; }
        public string? Country { get; set; }
        public string? Language { get; set; }
        public string? Department { get; set; }
        public bool Returning { get; set; }
        public decimal? CartValue { get; set; }
        public int? CartItems { get; set; }
    }
}
