/*
 * Admin-side campaign management, gated on a permission policy rather than a role. List reads
 * stats, segments and campaigns separately and joins them in memory by id. Create and Update both
 * hand the body to CampaignService.ApplyAsync, which fills in the campaign and returns an error
 * string or null. Only on null is the campaign saved and an audit entry written.
 */
using System.Collections.Generic;
using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>Campaign authoring — what is configured and how it performs. Gated on <c>triggers.manage</c>.</summary>
[ApiController]
[Route("api/v1/campaigns")]
[Authorize(Policy = "perm:triggers.manage")]
public class CampaignsController : ControllerBase
{
    private readonly ICampaignRepository _repo;
    private readonly CampaignService _service;
    private readonly IContactRepository _contacts;
    private readonly AuditLogService _audit;

    public CampaignsController(ICampaignRepository repo, CampaignService service,
        IContactRepository contacts, AuditLogService audit)
    {
        _repo = repo;
        _service = service;
        _contacts = contacts;
        _audit = audit;
    }

    /// <summary>Every campaign with its segment and running stats.</summary>
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        // One timestamp for the whole list, so every campaign's status is judged at the same
        // instant.
        DateTime now = DateTime.UtcNow;

        IReadOnlyList<CampaignStats> stats = await _repo.GetStatsAsync(ct);
        // ToDictionary throws on a duplicate key, so this relies on at most one stats row per
        // campaign id.
        Dictionary<int, CampaignStats> byId = stats.ToDictionary(s => s.CampaignId);

        IReadOnlyList<ContactSegment> segments = await _contacts.GetSegmentsAsync(ct);
        Dictionary<int, string> segmentName = segments.ToDictionary(s => s.SegmentId, s => s.Name);

        IReadOnlyList<Campaign> campaigns = await _repo.GetAllAsync(ct);
        return Ok(campaigns.Select(c =>
        {
            // A campaign with no stats row leaves s null, and its shown, opened and replied counts
            // below fall back to 0.
            byId.TryGetValue(c.CampaignId, out CampaignStats? s);
            // The segment name is null when SegmentId is unset or names a segment that is not in
            // the loaded list.
            return new
            {
                id = c.CampaignId,
                name = c.Name,
                message = c.Message,
                senderName = c.SenderName,
                enabled = c.Enabled,
                urlMatch = c.UrlMatch,
                segmentId = c.SegmentId,
                segment = c.SegmentId is int sid && segmentName.TryGetValue(sid, out string? n) ? n : null,
                dwellSeconds = c.DwellSeconds,
                startsAt = c.StartsAt,
                endsAt = c.EndsAt,
                createdBy = c.CreatedBy,
                createdAt = c.CreatedAt,
                status = CampaignService.Status(c, now),
                stats = new
                {
                    shown = s?.Shown ?? 0,
                    opened = s?.Opened ?? 0,
                    replied = s?.Replied ?? 0,
                },
            };
        }));
    }

    /// <summary>Creates a campaign. The body is the same as an update — one shape to learn.</summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CampaignService.Input? input, CancellationToken ct)
    {
        if (input is null) return BadRequest(new { error = "Request body is required." });

        IReadOnlyList<Campaign> existing = await _repo.GetAllAsync(ct);
        // The cap is checked against the current count before inserting. With 200 existing, the
        // next create is refused.
        if (existing.Count >= 200)
            return BadRequest(new { error = "Up to 200 campaigns; delete old ones first." });

        // FindFirstValue returns null when the NameIdentifier claim is absent, so CreatedBy can be
        // null.
        var campaign = new Campaign
        {
            CreatedBy = User.FindFirstValue(ClaimTypes.NameIdentifier),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };

        // A non-null result means validation failed. The campaign is returned as a 400 error and
        // never saved.
        if (await _service.ApplyAsync(input, campaign, ct) is { } error)
            return BadRequest(new { error });

        await _repo.SaveAsync(campaign, ct);
        // CampaignId is read after SaveAsync, so the audit entry and the response carry whatever
        // id the save left on the object.
        await _audit.RecordAsync(HttpContext, "campaign.create", $"{campaign.CampaignId}:{campaign.Name}", ct: ct);
        return Ok(new { id = campaign.CampaignId });
    }

    /// <summary>Updates a campaign.</summary>
    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] CampaignService.Input? input, CancellationToken ct)
    {
        if (input is null) return BadRequest(new { error = "Request body is required." });

        Campaign? campaign = await _repo.GetAsync(id, ct);
        if (campaign is null) return NotFound(new { error = "No such campaign." });

        // Applied onto the loaded entity. A validation error returns before SaveAsync, so the
        // stored campaign stays as it was.
        if (await _service.ApplyAsync(input, campaign, ct) is { } error)
            return BadRequest(new { error });

        // Set only once validation has passed.
        campaign.UpdatedAt = DateTime.UtcNow;
        await _repo.SaveAsync(campaign, ct);
        await _audit.RecordAsync(HttpContext, "campaign.update", $"{campaign.CampaignId}:{campaign.Name}", ct: ct);
        return Ok(new { id = campaign.CampaignId });
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        // Loaded first so a missing id gives a 404 instead of a 204, and so the audit entry can
        // record the name.
        Campaign? campaign = await _repo.GetAsync(id, ct);
        if (campaign is null) return NotFound(new { error = "No such campaign." });

        await _repo.DeleteAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "campaign.delete", $"{id}:{campaign.Name}", ct: ct);
        return NoContent();
    }
}
