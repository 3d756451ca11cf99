/*
 * Serves the HTTP API for canned replies. Each reply is either personal to one agent (AgentUserId
 * set) or org-wide (AgentUserId null). The caller's identity comes from claims, and the
 * canned.manage permission decides who may see, reassign or change org-wide and other agents'
 * entries. Create and Update send the request through TryNormalize, which trims and length-checks
 * the fields before any entity is touched. Each successful write then records an audit entry whose
 * detail is the id and the AuditScope.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace SelriTo.Web.Controllers;

[ApiController]
[Route("api/v1/canned-responses")]
[Authorize]
public class CannedResponsesController : ControllerBase
{
    /// <summary>
    /// Limits checked by TryNormalize. Title, shortcut and owner are measured after trimming; body
    /// is measured as sent, surrounding whitespace included.
    /// </summary>
    private const int MaxTitleLength = 120;
    private const int MaxBodyLength = 4000;
    private const int MaxShortcutLength = 40;
    private const int MaxOwnerAgentUserIdLength = 50;
    private readonly ICannedResponseRepository _repo;
    private readonly IUserRepository _users;
    private readonly AuditLogService _audit;

    public CannedResponsesController(ICannedResponseRepository repo, IUserRepository users, AuditLogService audit)
    {
        _repo = repo;
        _users = users;
        _audit = audit;
    }

    /// <summary>
    /// Falls back from the NameIdentifier claim to "sub", then to an empty string, so callers
    /// always get a non-null id to compare and pass on.
    /// </summary>
    private string CurrentUserId =>
        User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub") ?? "";

    private bool IsAdmin => User.Can("canned.manage");

    /// <summary>
    /// Lists canned responses visible to the current agent: their personal saved replies plus the org-wide set
    /// (org-wide = AgentUserId is null). Admins can pass <c>?all=true</c> to see every entry in the catalog,
    /// including other agents' saved replies.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] bool all = false, CancellationToken ct = default)
    {
        var callerId = CurrentUserId;
        // A non-admin sending all=true gets the ordinary visible list instead of an error.
        IReadOnlyList<CannedResponse> items = all && IsAdmin
            ? await _repo.GetAllAsync(ct)
            : await _repo.GetVisibleToAgentAsync(callerId, ct);

        // IsOrgWide is derived rather than stored: true exactly when AgentUserId is null.
        return Ok(items.Select(r => new
        {
            r.CannedResponseId,
            r.Title,
            r.Body,
            r.AgentUserId,
            r.Shortcut,
            r.CreatedAt,
            r.UpdatedAt,
            IsOrgWide = r.AgentUserId == null,
        }));
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] UpsertRequest req, CancellationToken ct)
    {
        if (req == null) return BadRequest(new { message = "Request body is required." });
        if (!TryNormalize(req, requireTitleAndBody: true, out var normalized, out var error))
            return BadRequest(new { message = error });

        // OrgWide from a non-admin is ignored and the entry belongs to the caller.
        // OwnerAgentUserId is never used on create, so an admin creating a non-org-wide entry owns
        // it too.
        var ownerAgentUserId = normalized.OrgWide && IsAdmin ? null : CurrentUserId;

        var entity = new CannedResponse
        {
            Title = normalized.Title!,
            Body = normalized.Body!,
            AgentUserId = ownerAgentUserId,
            Shortcut = normalized.Shortcut,
        };
        await _repo.AddAsync(entity, ct);
        await _audit.RecordAsync(HttpContext, "canned-response.create", $"{entity.CannedResponseId}:{AuditScope(entity.AgentUserId)}", ct: ct);
        return Ok(new { success = true, id = entity.CannedResponseId });
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] UpsertRequest req, CancellationToken ct)
    {
        if (req == null) return BadRequest(new { message = "Request body is required." });
        var existing = await _repo.GetByIdAsync(id, ct);
        if (existing == null) return NotFound();

        // Non-admin agents can only edit their personal entries. Org-wide entries require canned.manage to mutate.
        if (!IsAdmin && (existing.AgentUserId == null || existing.AgentUserId != CurrentUserId))
            return Forbid();

        if (!TryNormalize(req, requireTitleAndBody: false, out var normalized, out var error))
            return BadRequest(new { message = error });

        // The owner is looked up by login only when an admin names one for a non-org-wide result.
        // It is checked before any field changes, so an unknown owner leaves the entry untouched.
        if (IsAdmin && !normalized.OrgWide && normalized.OwnerAgentUserId != null)
        {
            var owner = await _users.GetSampleUserByLoginAsync(normalized.OwnerAgentUserId, ct);
            if (owner == null)
                return BadRequest(new { message = $"Owner agent '{normalized.OwnerAgentUserId}' was not found." });
        }

        // Title and body are partial updates: a blank value keeps the stored one. Shortcut is
        // always overwritten, so omitting it clears it.
        if (!string.IsNullOrWhiteSpace(normalized.Title))
            existing.Title = normalized.Title;
        if (!string.IsNullOrWhiteSpace(normalized.Body))
            existing.Body = normalized.Body;
        existing.Shortcut = normalized.Shortcut;
        // Only admins change ownership. OrgWide=true makes the entry org-wide; otherwise the named
        // owner wins, else the current owner stays. For example, an admin sending OrgWide=false
        // and no owner on an org-wide entry leaves it org-wide, because the existing null is kept.
        if (IsAdmin)
            existing.AgentUserId = normalized.OrgWide ? null : normalized.OwnerAgentUserId ?? existing.AgentUserId;
        await _repo.UpdateAsync(existing, ct);
        await _audit.RecordAsync(HttpContext, "canned-response.update", $"{existing.CannedResponseId}:{AuditScope(existing.AgentUserId)}", ct: ct);
        return Ok(new { success = true });
    }

    [HttpDelete("{id:int}")]
    [Authorize(Policy = "perm:canned.manage")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        // The entry is loaded first so a missing id gives 404 and the audit detail can include its
        // scope after deletion.
        var existing = await _repo.GetByIdAsync(id, ct);
        if (existing == null) return NotFound();
        await _repo.DeleteAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "canned-response.delete", $"{existing.CannedResponseId}:{AuditScope(existing.AgentUserId)}", ct: ct);
        return NoContent();
    }

    /// <summary>
    /// Yields detail text such as "42:org" or "42:agent:u7" once prefixed with the id.
    /// </summary>
    private static string AuditScope(string? agentUserId) =>
        string.IsNullOrWhiteSpace(agentUserId) ? "org" : $"agent:{agentUserId}";

    /// <summary>
    /// Builds the normalized record before validating so both out values are always assigned, then
    /// returns on the first failing check. With requireTitleAndBody false, a blank title or body
    /// passes and means keep the stored value.
    /// </summary>
    private static bool TryNormalize(
        UpsertRequest req,
        bool requireTitleAndBody,
        out NormalizedCannedResponse normalized,
        out string error)
    {
        var title = req.Title?.Trim();
        var body = req.Body;
        var shortcut = string.IsNullOrWhiteSpace(req.Shortcut) ? null : req.Shortcut.Trim();
        var ownerAgentUserId = string.IsNullOrWhiteSpace(req.OwnerAgentUserId) ? null : req.OwnerAgentUserId.Trim();

        normalized = new NormalizedCannedResponse(title, body, shortcut, req.OrgWide, ownerAgentUserId);
        error = string.Empty;

        if (requireTitleAndBody && (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(body)))
        {
            error = "Title and Body are required.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(title) && title.Length > MaxTitleLength)
        {
            error = $"Title must be {MaxTitleLength} characters or fewer.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(body) && body.Length > MaxBodyLength)
        {
            error = $"Body must be {MaxBodyLength} characters or fewer.";
            return false;
        }

        // A null shortcut makes the lifted comparison false, so absent shortcuts pass.
        if (shortcut?.Length > MaxShortcutLength)
        {
            error = $"Shortcut must be {MaxShortcutLength} characters or fewer.";
            return false;
        }

        if (ownerAgentUserId?.Length > MaxOwnerAgentUserIdLength)
        {
            error = $"OwnerAgentUserId must be {MaxOwnerAgentUserIdLength} characters or fewer.";
            return false;
        }

        return true;
    }

    /// <param name="OrgWide">Only honored when the caller has canned.manage permission. Otherwise the entry becomes the caller's personal response.</param>
    /// <param name="OwnerAgentUserId">Admin-only override that assigns an existing agent's personal catalog entry.</param>
    public record UpsertRequest(
        string Title,
        string Body,
        string? Shortcut = null,
        bool OrgWide = false,
        string? OwnerAgentUserId = null);

    /// <summary>
    /// Holds the trimmed values; a blank shortcut or owner is already null here.
    /// </summary>
    private sealed record NormalizedCannedResponse(
        string? Title,
        string? Body,
        string? Shortcut,
        bool OrgWide,
        string? OwnerAgentUserId);
}
