using System.Text.RegularExpressions;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The visitor widget asking what to say and recording what happened. Anonymous and CORS-open. <para/>
/// Eligibility is re-checked when the bubble is shown, not trusted from the first call: the picker
/// runs on page load, which can be a long time before the bubble opens.
/// </summary>
[ApiController]
[Route("api/v1/widget/campaigns")]
[AllowAnonymous]
[EnableCors("Widget")]
public class WidgetCampaignsController : ControllerBase
{
    /// <summary>Several live campaigns at once is legitimate; unbounded is a page built from campaigns.</summary>
    private const int MaxReturned = 5;

    private readonly ICampaignRepository _repo;
    private readonly CampaignService _service;

    public WidgetCampaignsController(ICampaignRepository repo, CampaignService service)
    {
        _repo = repo;
        _service = service;
    }

    public sealed record VisitorRequest(string VisitorId, string? Url, string? Identifier, string? IdentifierHash);

    /// <summary>
    /// Ids are 4 to 60 characters of letters, digits, "_" and "-".
    /// </summary>
    private static readonly Regex VisitorIdShape = new("^[A-Za-z0-9_-]{4,60}$", RegexOptions.CultureInvariant);

    /// <summary>What to show on page load.</summary>
    [HttpGet]
    public async Task<IActionResult> Get(
        [FromQuery] string? visitor, [FromQuery] string? url,
        [FromQuery] string? identifier, [FromQuery] string? identifierHash,
        CancellationToken ct)
    {
        // Per-visitor: a proxy cache must not serve one visitor's campaigns to another.
        Response.Headers.CacheControl = "no-store";

        // A missing or malformed visitor id gets an empty list, not an error, so the widget simply
        // shows nothing.
        if (visitor is null || !VisitorIdShape.IsMatch(visitor)) return Ok(Array.Empty<object>());

        // Identity is only evaluated when an identifier is sent. The hash may be null.
        WidgetIdentity.Claim? claim = identifier is null
            ? null
            : await WidgetIdentity.EvaluateAsync(HttpContext.RequestServices, identifier, identifierHash, ct: ct);

        (IReadOnlyList<Campaign> eligible, _) = await _service.EligibleAsync(
            visitor, url?.Length > 2000 ? url[..2000] : url, claim, ct);

        // Only the first MaxReturned eligible campaigns are sent. Dwell is clamped to 0 to 3600
        // seconds, so 7200 becomes 3600 and -5 becomes 0.
        return Ok(eligible.Take(MaxReturned).Select(c => new
        {
            campaignId = c.CampaignId,
            message = c.Message,
            senderName = c.SenderName,
            dwellSeconds = Math.Clamp(c.DwellSeconds, 0, 3600),
        }));
    }

    /// <summary>
    /// The bubble opened. Re-checked, and conditional on the delivery not already existing.
    /// </summary>
    [HttpPost("{id:int}/shown")]
    public async Task<IActionResult> Shown(int id, [FromBody] VisitorRequest request, CancellationToken ct)
    {
        // The ?. covers a body that is missing or JSON null.
        if (request?.VisitorId is null || !VisitorIdShape.IsMatch(request.VisitorId))
            return BadRequest(new { error = "visitorId is required." });

        WidgetIdentity.Claim? claim = request.Identifier is null
            ? null
            : await WidgetIdentity.EvaluateAsync(
                HttpContext.RequestServices, request.Identifier, request.IdentifierHash, ct: ct);

        (IReadOnlyList<Campaign> eligible, int? contactId) = await _service.EligibleAsync(
            request.VisitorId, request.Url, claim, ct);

        // Must be one the picker could have offered us — otherwise any client can forge a delivery
        // row against any campaign id it likes.
        if (eligible.All(c => c.CampaignId != id))
            return Ok(new { recorded = false });

        // False when the delivery already exists, so a repeat show answers recorded=false rather
        // than an error.
        bool added = await _repo.TryAddDeliveryAsync(new CampaignDelivery
        {
            CampaignId = id,
            VisitorId = request.VisitorId,
            ContactId = contactId,
            ShownAt = DateTime.UtcNow,
        }, ct);

        return Ok(new { recorded = added });
    }

    /// <summary>The visitor engaged with the bubble — clicked it.</summary>
    [HttpPost("{id:int}/opened")]
    public async Task<IActionResult> Opened(int id, [FromBody] VisitorRequest request, CancellationToken ct)
    {
        if (request?.VisitorId is null || !VisitorIdShape.IsMatch(request.VisitorId))
            return BadRequest(new { error = "visitorId is required." });

        // The reply is the same whether or not a matching delivery was found.
        await _repo.MarkOpenedAsync(id, request.VisitorId, DateTime.UtcNow, ct);
        return Ok(new { ok = true });
    }
}
