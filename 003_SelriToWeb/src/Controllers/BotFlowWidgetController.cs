using SelriTo.Core.BotFlows;
using SelriTo.Core.Commerce;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Portal.LiveSupport;
using SelriTo.Web.BotFlows;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The Bot Flows runtime as the widget sees it.
///
/// The widget holds NO state — every response carries the stack and variables,
/// and the widget sends them back.
/// </summary>
[ApiController]
[Microsoft.AspNetCore.Mvc.Route("api/v1/widget/flow")]
[AllowAnonymous]
[EnableCors("Widget")]
public class BotFlowWidgetController : ControllerBase
{
    private const int MaxVisitorIdLength = 100;

    private readonly BotFlowRuntime _runtime;

    public BotFlowWidgetController(BotFlowRuntime runtime) => _runtime = runtime;

    /// <summary>
    /// A visitor id is a caller-chosen, unauthenticated key — so its length is
    /// bounded here and control characters are refused.
    /// </summary>
    private static bool ValidId(string? id) =>
        !string.IsNullOrWhiteSpace(id) && id.Length <= MaxVisitorIdLength && id.All(c => !char.IsControl(c));

    private static void NoStore(HttpResponse response)
    {
        response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        response.Headers.XContentTypeOptions = "nosniff";
    }

    /// <summary>
    /// Turn and poll pass no name, so their effects use "Visitor". Only a null name falls back to
    /// it.
    /// </summary>
    private IBotFlowEffects Effects(string visitorId, string? name)
        => _runtime.Gated(new LiveBotFlowEffects(HttpContext.RequestServices, visitorId, Clip(name, MaxVisitorIdLength) ?? "Visitor"));

    /// <summary>The interactive block, when there is one, decoded for the widget to draw.</summary>
    private static object? Interactive(string? json)
    {
        // Malformed interactive JSON drops the block but still delivers the message text.
        if (json is null) return null;
        try { return JsonSerializer.Deserialize<JsonElement>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Handoff details go out only when the status is exactly "handoff". Otherwise the field is
    /// null.
    /// </summary>
    private static object Dto(BotFlowTurn turn) => new
    {
        flowId = turn.FlowId,
        version = turn.Version,
        botName = turn.BotName,
        status = turn.Status,
        messages = turn.Messages.Select(m => new { text = m.Text, interactive = Interactive(m.InteractiveJson) }),
        waitingActionId = turn.WaitingActionId,
        handoff = turn.Status == "handoff"
            ? new { departmentName = turn.DepartmentName, email = turn.Email, name = turn.Name }
            : null,
    };

    /// <summary>Start the flow bound to this page; the first step plays immediately.</summary>
    [HttpPost("start")]
    public async Task<IActionResult> Start([FromBody] StartRequest req, CancellationToken ct)
    {
        // The headers are set before validation, so error responses are not cached either.
        NoStore(Response);
        if (req is null || !ValidId(req.VisitorId)) return BadRequest(new { error = "visitorId is required" });

        var visitor = new BotFlowVisitor
        {
            Name = Clip(req.VisitorName, MaxVisitorIdLength), Page = Clip(req.Page, 500),
            Department = Clip(req.Department, MaxVisitorIdLength), Language = Clip(req.Language, 20),
            // The country travels with the visitor, so a flow can use it without
            // asking the visitor for it.
            Country = Country(req.Language), Returning = req.Returning,
        };
        // The bound cart, when the storefront supplied the visitor's own tracking
        // id — the visitor's OWN cart.
        visitor = await WithCartAsync(visitor, req.TrackingId, ct);
        var turn = await _runtime.StartAsync(req.VisitorId, visitor, Effects(req.VisitorId, req.VisitorName), ct);
        return turn is null ? NotFound(new { error = "No bot flow is active." }) : Ok(Dto(turn));
    }

    /// <summary>A visitor answer: a button's visitor text or a typed message.</summary>
    [HttpPost("turn")]
    public async Task<IActionResult> Turn([FromBody] TurnRequest req, CancellationToken ct)
    {
        NoStore(Response);
        if (req is null || !ValidId(req.VisitorId)) return BadRequest(new { error = "visitorId is required" });
        // A null message passes this check; only text over 2000 characters is refused.
        if (req.Message?.Length > 2000)
            return BadRequest(new { error = "The message is too long." });

        var turn = await _runtime.ContinueAsync(req.VisitorId, req.Message, Effects(req.VisitorId, null), ct);
        return turn is null ? NotFound(new { error = "No bot flow conversation." }) : Ok(Dto(turn));
    }

    /// <summary>Pick up anything that happened in the flow since the last request.</summary>
    [HttpPost("poll")]
    public async Task<IActionResult> Poll([FromBody] TurnRequest req, CancellationToken ct)
    {
        NoStore(Response);
        if (req is null || !ValidId(req.VisitorId)) return BadRequest(new { error = "visitorId is required" });
        var turn = await _runtime.PollAsync(req.VisitorId, Effects(req.VisitorId, null), ct);
        return turn is null ? NotFound(new { error = "No bot flow conversation." }) : Ok(Dto(turn));
    }

    /// <summary>
    /// Hand the conversation to a human: store the flow's transcript on the live
    /// chat customer, then stop the flow.
    /// </summary>
    [HttpPost("handoff")]
    public IActionResult Handoff(
        [FromBody] HandoffRequest req,
        [FromServices] SelriTo.Web.Services.ChatPortalService portal)
    {
        NoStore(Response);
        if (req is null || !ValidId(req.VisitorId) || !ValidId(req.LiveVisitorId))
            return BadRequest(new { error = "visitorId and liveVisitorId are required" });

        var snapshot = _runtime.Snapshot(req.VisitorId);
        if (snapshot is null) return NotFound(new { error = "No bot flow conversation." });

        var customer = portal.AgentChannel.FindCustomer(req.LiveVisitorId);
        if (customer is null) return NotFound(new { error = "The live chat has not started yet." });

        // The blank lines are dropped before the cut, so this keeps the 40 most recent lines that
        // have content. Any role other than "user" is shown as assistant.
        var transcript = snapshot.Transcript
            .Where(l => !string.IsNullOrWhiteSpace(l.Content))
            .TakeLast(40)
            .Select(l => new BotTranscriptEntry
            {
                Role = l.Role == "user" ? "user" : "assistant",
                Content = l.Content,
                Timestamp = l.At,
            })
            .ToList();

        // What the flow set, turned into lines the agent sees — so the agent knows
        // WHY this chat was routed where it was.
        foreach (var note in snapshot.Notes)
            transcript.Add(new BotTranscriptEntry
                { Role = "note", Content = note, Timestamp = DateTime.UtcNow });

        var applied = Describe(snapshot.Handoff);
        if (applied is not null)
            transcript.Add(new BotTranscriptEntry { Role = "note", Content = applied, Timestamp = DateTime.UtcNow });

        // This replaces any transcript already on the customer rather than appending to it.
        customer.BotTranscript = transcript;
        // An empty handoff leaves whatever the customer already carries.
        if (!snapshot.Handoff.IsEmpty) customer.BotFlowHandoff = snapshot.Handoff;
        // The flow ends only after its data is on the customer. A missing snapshot or customer
        // returns early and leaves the flow running, so the call can be repeated.
        _runtime.End(req.VisitorId);
        return Ok(new { ok = true, entries = transcript.Count });
    }

    /// <summary>What the handoff set, for the transcript note.</summary>
    private static string? Describe(BotFlowHandoffData d)
    {
        // With nothing set, no note is added. Otherwise the output reads like "Bot flow set labels
        // vip; department #3."
        if (d.IsEmpty) return null;
        var parts = new List<string>();
        if (d.Labels.Count > 0) parts.Add("labels " + string.Join(", ", d.Labels));
        if (d.Attributes.Count > 0)
            parts.Add("attributes " + string.Join(", ", d.Attributes.Select(kv => $"{kv.Key}={kv.Value}")));
        if (d.DepartmentId.HasValue) parts.Add($"department #{d.DepartmentId}");
        if (d.TeamId.HasValue) parts.Add($"team #{d.TeamId}");
        return "Bot flow set " + string.Join("; ", parts) + ".";
    }

    public sealed class StartRequest
    {
        public string? VisitorId { get; set; }
        public string? VisitorName { get; set; }
        public string? Page { get; set; }
        public string? Department { get; set; }
        public string? Language { get; set; }
        public bool Returning { get; set; }

        /// <summary>
        /// The storefront's own cart tracking id. The server only reads the
        /// visitor's OWN cart with it and keeps nothing. Absent → no cart values.
        /// </summary>
        public string? TrackingId { get; set; }
    }

    /// <summary>
    /// The visitor's OWN open cart, for <c>{cart.value}</c>. One event read;
    /// nothing is stored and nothing is echoed back to the widget.
    /// </summary>
    private async Task<BotFlowVisitor> WithCartAsync(BotFlowVisitor visitor, string? trackingId, CancellationToken ct)
    {
        if (!ValidId(trackingId)) return visitor;
        // Cancellation still propagates. Any other failure leaves the visitor without cart values.
        try
        {
            var store = HttpContext.RequestServices.GetService<IVisitorEventRepository>();
            if (store is null) return visitor;

            // This reads at most 300 events, from the CommerceService.History window up to now.
            var events = await store.GetForVisitorAsync(trackingId, DateTime.UtcNow - CommerceService.History, 300, ct);
            var cart = CartState.From(events.Select(r => TrackedEvent.Parse(r.Name, r.PropertiesJson, r.OccurredAt)));
            // No cart or a closed cart leaves CartValue and CartItems unset.
            if (cart is null || !cart.Open) return visitor;

            // Every field is copied by hand. A field added to BotFlowVisitor must be added here
            // too, or a visitor with an open cart loses it.
            return new BotFlowVisitor
            {
                Name = visitor.Name, Page = visitor.Page, Department = visitor.Department,
                Language = visitor.Language, Country = visitor.Country, Returning = visitor.Returning,
                CartValue = cart.Total, CartItems = cart.ItemCount,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return visitor; // best effort: missing cart data never blocks a flow
        }
    }

    /// <summary>
    /// Where the visitor is, for {country} — CloudFlare's IP geolookup when the
    /// request came through the front door, else the language's regional part.
    /// </summary>
    private string? Country(string? language)
    {
        var fromIp = Request.Headers["CF-IPCountry"].ToString();
        // Only a two-letter ASCII header value other than XX is taken. Anything else falls back to
        // the language tag.
        if (fromIp.Length == 2 && fromIp.All(char.IsAsciiLetter) && !fromIp.Equals("XX", StringComparison.OrdinalIgnoreCase))
            return fromIp.ToUpperInvariant();

        if (string.IsNullOrWhiteSpace(language)) return null;
        var parts = language.Split('-', '_');
        // Skip(1) keeps the language subtag itself from being read as a country. "en-GB" gives GB,
        // "zh-Hant-TW" gives TW because Hant is four letters, and "en" gives null.
        var regional = parts.Skip(1).FirstOrDefault(p => p.Length == 2 && p.All(char.IsAsciiLetter));
        return regional?.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class TurnRequest
    {
        public string? VisitorId { get; set; }
        public string? Message { get; set; }
    }

    public sealed class HandoffRequest
    {
        public string? VisitorId { get; set; }
        public string? LiveVisitorId { get; set; }
    }

    /// <summary>
    /// Trimming happens after the cut, so the result can be shorter than max. A 150-character name
    /// keeps its first 100 characters, then loses surrounding spaces. Whitespace-only input becomes
    /// an empty string, not null.
    /// </summary>
    private static string? Clip(string? s, int max) =>
        s is null ? null : (s.Length <= max ? s.Trim() : s[..max].Trim());
}
