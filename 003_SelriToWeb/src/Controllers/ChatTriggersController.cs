/*
 * Exposes HTTP list, create, update and delete for chat triggers, each action behind the
 * triggers.manage policy. Create and Update share one path. TryNormalize trims and bounds the core
 * fields, and IsAvailableDepartmentAsync checks the department against the department repository.
 * The core fields are then copied onto the entity, and ApplyTargeting adds the optional targeting
 * fields before the repository write and an audit record. Validation failures return 400 with an
 * error object before anything is written, and unknown ids return 404.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;

namespace SelriTo.Web.Controllers;

[ApiController]
[Route("api/v1/chat-triggers")]
  [Authorize]
public class ChatTriggersController : ControllerBase
{
    private readonly IChatTriggerRepository _repo;
    private readonly IDepartmentRepository _departments;
    private readonly AuditLogService _audit;
    /// <summary>
    /// Upper bounds checked by TryNormalize; MaxUrlMatchLength also truncates ReferrerMatch in
    /// ApplyTargeting, and 86,400 seconds is 24 hours.
    /// </summary>
    private const int MaxNameLength = 120;
    private const int MaxUrlMatchLength = 400;
    private const int MaxMessageLength = 500;
    private const int MaxDepartmentLength = 50;
    private const int MaxDwellSeconds = 86_400;

    public ChatTriggersController(IChatTriggerRepository repo, IDepartmentRepository departments, AuditLogService audit)
    {
        _repo = repo;
        _departments = departments;
        _audit = audit;
    }

    [HttpGet]
    [Authorize(Policy = "perm:triggers.manage")]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        var all = await _repo.GetAllAsync(ct);
        // Projects each trigger into an anonymous object so only these fields are serialized.
        return Ok(all.Select(t => new
        {
            t.TriggerId,
            t.Name,
            t.Enabled,
            t.DwellSeconds,
            t.UrlMatch,
            t.ReferrerMatch,
            t.LanguageMatch,
            t.MinVisitCount,
            t.Message,
            t.Department,
            t.CreatedAt,
            t.UpdatedAt
        }));
    }

    [HttpPost]
    [Authorize(Policy = "perm:triggers.manage")]
    public async Task<IActionResult> Create([FromBody] UpsertRequest req, CancellationToken ct)
    {
        if (req is null)
            return BadRequest(new { error = "Request body is required." });

        if (!TryNormalize(req, out var normalized, out var error))
            return BadRequest(new { error });

        // A null or blank department passes; otherwise the name must match an existing department,
        // ignoring case.
        var departmentIsValid = await IsAvailableDepartmentAsync(normalized.Department, ct);
        if (!departmentIsValid)
        {
            return BadRequest(new { error = "Department is not available." });
        }

        var entity = new ChatTrigger
        {
            Name = normalized.Name,
            Enabled = normalized.Enabled,
            DwellSeconds = normalized.DwellSeconds,
            UrlMatch = normalized.UrlMatch,
            Message = normalized.Message,
            Department = normalized.Department
        };
        // Targeting fields come from the raw request because TryNormalize does not handle them.
        ApplyTargeting(req, entity);

        await _repo.AddAsync(entity, ct);
        // Recorded only after the add completes; the detail string is id:name.
        await _audit.RecordAsync(HttpContext, "chat-trigger.create", $"{entity.TriggerId}:{entity.Name}", ct: ct);
        return Ok(new { ok = true, triggerId = entity.TriggerId });
    }

    [HttpPut("{id:int}")]
    [Authorize(Policy = "perm:triggers.manage")]
    public async Task<IActionResult> Update(int id, [FromBody] UpsertRequest req, CancellationToken ct)
    {
        if (req is null)
            return BadRequest(new { error = "Request body is required." });

        // The existence check runs before validation, so an unknown id returns 404 even when the
        // body is invalid.
        var existing = await _repo.GetByIdAsync(id, ct);
        if (existing is null) return NotFound();

        if (!TryNormalize(req, out var normalized, out var error))
            return BadRequest(new { error });

        var departmentIsValid = await IsAvailableDepartmentAsync(normalized.Department, ct);
        if (!departmentIsValid)
        {
            return BadRequest(new { error = "Department is not available." });
        }

        existing.Name = normalized.Name;
        existing.Enabled = normalized.Enabled;
        existing.DwellSeconds = normalized.DwellSeconds;
        existing.UrlMatch = normalized.UrlMatch;
        existing.Message = normalized.Message;
        existing.Department = normalized.Department;
        // Targeting fields omitted from the request keep their stored values.
        ApplyTargeting(req, existing);

        await _repo.UpdateAsync(existing, ct);
        await _audit.RecordAsync(HttpContext, "chat-trigger.update", $"{existing.TriggerId}:{existing.Name}", ct: ct);
        return Ok(new { ok = true });
    }

    [HttpDelete("{id:int}")]
    [Authorize(Policy = "perm:triggers.manage")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        // Fetched first so the audit entry can still include the name after the row is deleted.
        var existing = await _repo.GetByIdAsync(id, ct);
        if (existing is null) return NotFound();
        await _repo.DeleteAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "chat-trigger.delete", $"{existing.TriggerId}:{existing.Name}", ct: ct);
        return NoContent();
    }

    /// <summary>Applies optional targeting fields — only when explicitly present.</summary>
    private static void ApplyTargeting(UpsertRequest req, ChatTrigger target)
    {
        // A null field leaves the stored value unchanged, while an empty or whitespace string
        // clears it to null. For example, LanguageMatch " EN-US " becomes "en-us" and a
        // 12-character value is cut to 10; MinVisitCount 5000 becomes 1000 and -3 becomes 0.
        if (req.ReferrerMatch is not null)
            target.ReferrerMatch = string.IsNullOrWhiteSpace(req.ReferrerMatch) ? null : Truncate(req.ReferrerMatch.Trim(), MaxUrlMatchLength);
        if (req.LanguageMatch is not null)
            target.LanguageMatch = string.IsNullOrWhiteSpace(req.LanguageMatch) ? null : Truncate(req.LanguageMatch.Trim().ToLowerInvariant(), 10);
        if (req.MinVisitCount.HasValue)
            target.MinVisitCount = Math.Clamp(req.MinVisitCount.Value, 0, 1000);
    }

    /// <summary>
    /// Values at or under max are returned unchanged; longer ones keep their first max characters.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length > max ? value[..max] : value;

    /// <summary>
    /// Body for Create and Update; the last five parameters default to null when omitted.
    /// </summary>
    public record UpsertRequest(
        string Name,
        bool Enabled,
        int DwellSeconds,
        string Message,
        string? UrlMatch = null,
        string? Department = null,
        string? ReferrerMatch = null,
        string? LanguageMatch = null,
        int? MinVisitCount = null);

    private static bool TryNormalize(UpsertRequest req, out NormalizedTrigger normalized, out string error)
    {
        // Assigned up front because out parameters must be set on every return path; callers read
        // it only when true is returned.
        normalized = new NormalizedTrigger(string.Empty, req.Enabled, req.DwellSeconds, string.Empty, null, null);
        error = string.Empty;

        var name = req.Name?.Trim() ?? string.Empty;
        var message = req.Message?.Trim() ?? string.Empty;
        // Blank optional values become null rather than empty strings.
        var urlMatch = string.IsNullOrWhiteSpace(req.UrlMatch) ? null : req.UrlMatch.Trim();
        var department = string.IsNullOrWhiteSpace(req.Department) ? null : req.Department.Trim();

        // Checks run in order and stop at the first failure, so only one error is reported.
        // Lengths are measured after trimming: a 125-character name with 10 padding spaces passes
        // at 115.
        if (string.IsNullOrWhiteSpace(name))
        {
            error = "Name is required";
            return false;
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            error = "Message is required";
            return false;
        }

        if (req.DwellSeconds < 0)
        {
            error = "DwellSeconds must be non-negative";
            return false;
        }

        if (req.DwellSeconds > MaxDwellSeconds)
        {
            error = $"DwellSeconds must be {MaxDwellSeconds} seconds or fewer";
            return false;
        }

        if (name.Length > MaxNameLength)
        {
            error = $"Name must be {MaxNameLength} characters or fewer";
            return false;
        }

        if (message.Length > MaxMessageLength)
        {
            error = $"Message must be {MaxMessageLength} characters or fewer";
            return false;
        }

        // The lifted comparison yields false for null, so an absent value passes.
        if (urlMatch?.Length > MaxUrlMatchLength)
        {
            error = $"UrlMatch must be {MaxUrlMatchLength} characters or fewer";
            return false;
        }

        // As with urlMatch, a null department skips this length check.
        if (department?.Length > MaxDepartmentLength)
        {
            error = $"Department must be {MaxDepartmentLength} characters or fewer";
            return false;
        }

        normalized = new NormalizedTrigger(name, req.Enabled, req.DwellSeconds, message, urlMatch, department);
        return true;
    }

    private async Task<bool> IsAvailableDepartmentAsync(string? department, CancellationToken ct)
    {
        // No department is allowed and skips the repository lookup.
        if (string.IsNullOrWhiteSpace(department))
        {
            return true;
        }

        // Loads every department and compares names in memory; the trimmed value is stored as
        // sent, not in the department's own casing.
        var departments = await _departments.GetAllAsync(ct);
        return departments.Any(d => string.Equals(d.DepartmentName, department, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Validated, trimmed core fields handed from TryNormalize to Create and Update.
    /// </summary>
    private sealed record NormalizedTrigger(
        string Name,
        bool Enabled,
        int DwellSeconds,
        string Message,
        string? UrlMatch,
        string? Department);
}
