using System.Text.RegularExpressions;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The widget's tick endpoint for commerce. The widget sends the events recorded since the last
/// tick, plus "did the cursor leave the top of the page" and "did we just start watching". The
/// answer is the offer for that visitor, present or not, and when to check in again.
///
/// The visitorId is a loose token and is only checked for its shape, never against a secret:
/// whoever holds it is "the visitor".
/// </summary>
[ApiController]
[Route("api/v1/widget/events")]
[AllowAnonymous]
[EnableCors("Widget")]
public class WidgetEventsController : ControllerBase
{
    /// <summary>
    /// Hard cap on the body. Anything larger is refused.
    /// </summary>
    public const int MaxBodyBytes = 32 * 1024;

    private readonly CommerceService _commerce;
    private readonly CampaignService _campaigns;
    private readonly ICommerceTriggerRepository _triggers;
    private readonly TimeProvider _clock;

    public WidgetEventsController(
        CommerceService commerce,
        CampaignService campaigns,
        ICommerceTriggerRepository triggers,
        TimeProvider clock)
    {
        _commerce = commerce;
        _campaigns = campaigns;
        _triggers = triggers;
        _clock = clock;
    }

    /// <summary>
    /// Anchored so that the whole token must match: 4 to 60 characters of letters, digits,
    /// underscore or hyphen.
    /// </summary>
    private static readonly Regex VisitorIdShape = new("^[A-Za-z0-9_-]{4,60}$", RegexOptions.CultureInvariant);

    /// <summary>Body is parsed by hand rather than bound, so we control the cap and can say what was wrong with an entry.</summary>
    private async Task<System.Text.Json.JsonDocument?> ReadBodyAsync(CancellationToken ct)
    {
        // A declared length over the cap is refused before reading anything; a missing length
        // falls through to the bounded read.
        if (Request.ContentLength is > MaxBodyBytes) return null;
        // One byte beyond the cap is room to detect an oversize body when ContentLength is absent
        // or understated: a 32768-byte read is accepted, 32769 fills the buffer and is refused
        // below.
        var buffer = new byte[MaxBodyBytes + 1];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await Request.Body.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct);
            if (read <= 0) break;
            total += read;
        }
        // An empty body is refused here rather than handed to the parser.
        if (total > MaxBodyBytes || total == 0) return null;
        try { return System.Text.Json.JsonDocument.Parse(buffer.AsMemory(0, total)); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Returns null both when the property is absent and when it holds a non-string value.
    /// </summary>
    private static string? Str(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;

    private static bool Flag(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>A batch followed by a check. The response lists how many events were accepted and
    /// which entries were rejected, alongside the current offer.</summary>
    [HttpPost]
    public async Task<IActionResult> Post(CancellationToken ct)
    {
        // A visitorId's state is written into the response, so nothing about this may be cached
        // anywhere: a shared cache serving one visitor's answer to another is the failure this
        // header exists to prevent.
        Response.Headers.CacheControl = "no-store";

        using var doc = await ReadBodyAsync(ct);
        if (doc == null || doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            return BadRequest(new { error = $"Send a JSON object of at most {MaxBodyBytes / 1024} KB." });
        var root = doc.RootElement;

        var visitorId = Str(root, "visitorId");
        if (visitorId == null || !VisitorIdShape.IsMatch(visitorId))
            return BadRequest(new { error = "visitorId is required." });

        var incoming = new List<CommerceService.IncomingEvent>();
        if (root.TryGetProperty("events", out var events) && events.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var e in events.EnumerateArray())
            {
                if (e.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    // Non-object entries still take a slot so that rejection indexes line up with
                    // positions in the sent array.
                    incoming.Add(new(null, null, null, null)); // present but malformed
                    continue;
                }
                // A non-integer or out-of-range ageMs becomes null rather than failing the whole
                // batch.
                long? age = e.TryGetProperty("ageMs", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Number && a.TryGetInt64(out var l) ? l : null;
                // Properties are passed through whatever their JSON kind; only presence is checked
                // here.
                var props = e.TryGetProperty("properties", out var p) ? (System.Text.Json.JsonElement?)p : null;
                incoming.Add(new(Str(e, "name"), props, Str(e, "url"), age));
            }

        var accepted = 0;
        IReadOnlyList<CommerceService.Rejection> rejected = Array.Empty<CommerceService.Rejection>();
        // Identity resolution and ingestion run only when there is at least one entry; an empty or
        // missing events array still gets an offer evaluation below.
        if (incoming.Count > 0)
        {
            // The optional identifier is used to resolve the contact behind this visitor.
            var identifier = Str(root, "identifier");
            // Without an identifier no claim is evaluated, and the contact is resolved from the
            // visitorId alone.
            var claim = identifier == null
                ? null
                : await Util.WidgetIdentity.EvaluateAsync(HttpContext.RequestServices, identifier, Str(root, "identifierHash"), ct: ct);
            var contactId = await _campaigns.ResolveContactAsync(visitorId, claim, ct);
            var result = await _commerce.IngestAsync(visitorId, contactId, incoming, ct);
            accepted = result.Accepted;
            rejected = result.Rejected;
        }
        // Evaluation runs whether or not ingestion happened, so a pure check-in with no events
        // still returns the current offer and interval; a flag counts only when it is the JSON
        // literal true.
        var answer = await _commerce.EvaluateAsync(visitorId, Flag(root, "exitIntent"), Flag(root, "visitStart"), ct);
        return Ok(new
        {
            accepted,
            rejected = rejected.Select(r => new { index = r.Index, error = r.Error }),
            offer = answer.Offer == null ? null : new
            {
                triggerId = answer.Offer.TriggerId,
                message = answer.Offer.Message,
                code = answer.Offer.Code,
                senderName = answer.Offer.SenderName,
                department = answer.Offer.Department
            },
            checkInSeconds = answer.CheckInSeconds
        });
    }

    public sealed record OpenedRequest(string VisitorId);

    /// <summary>The visitor actually saw the offer; records it as opened.</summary>
    [HttpPost("offers/{id:int}/opened")]
    public async Task<IActionResult> Opened(int id, [FromBody] OpenedRequest request, CancellationToken ct)
    {
        // The same shape rule as the tick endpoint applies; a null body binds to a null request
        // and is refused.
        if (request?.VisitorId == null || !VisitorIdShape.IsMatch(request.VisitorId))
            return BadRequest(new { error = "visitorId is required." });
        // The open time comes from the injected clock, so tests can pin it.
        await _triggers.MarkOpenedAsync(id, request.VisitorId, _clock.GetUtcNow().UtcDateTime, ct);
        return Ok(new { success = true });
    }
}
