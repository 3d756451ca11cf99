/*
 * Exposes operator endpoints to list, create, update and delete commerce triggers, and to load or
 * discard a trigger's discount codes, all behind the triggers.manage permission policy. List joins
 * each stored trigger with its repository stats. Create and Update both pass the request through
 * ApplyAsync, which overwrites the trigger's fields, validates them and checks the department
 * before anything is saved. The paid-feature gate is checked on create, on updates that enable a
 * trigger and on code loading, but not on delete or code discard. Each change that succeeds is
 * written to the audit log after the save.
 */
using SelriTo.Core.Commerce;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Operator management for Commerce triggers: fire an automatic outbound message when a
/// cart meets a condition (value over a threshold, checkout intent, a watched product).
/// </summary>
[ApiController]
[Route("api/v1/commerce/triggers")]
[Authorize(Policy = "perm:triggers.manage")]
public class CommerceTriggersController : ControllerBase
{
    private readonly ICommerceTriggerRepository _repo;
    private readonly IDepartmentRepository _departments;
    private readonly IFeatureGate _gate;
    private readonly AuditLogService _audit;

    public CommerceTriggersController(
        ICommerceTriggerRepository repo, IDepartmentRepository departments,
        IFeatureGate gate, AuditLogService audit)
    { _repo = repo; _departments = departments; _gate = gate; _audit = audit; }

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        // Stats are keyed by TriggerId so each trigger can look up its own counters.
        var stats = (await _repo.GetStatsAsync(ct)).ToDictionary(s => s.TriggerId);
        // The entitlement flag is returned rather than enforced, so operators without the feature
        // can still see their triggers.
        bool entitled = _gate.IsEnabled(PaidFeature.CommerceTriggers);
        var all = await _repo.GetAllAsync(ct);
        return Ok(new
        {
            entitled,
            triggers = all.Select(t =>
            {
                // A trigger with no stats row leaves s null, and the fallbacks below report zeros.
                stats.TryGetValue(t.TriggerId, out var s);
                return new
                {
                    t.TriggerId, t.Name, t.Enabled, t.Condition, t.CartValueAbove,
                    t.Currency, t.DelaySeconds, t.OnExitIntent, t.ProductMatch,
                    t.Message, t.SenderName, t.DiscountMode, t.StaticCode,
                    t.Department, t.OncePerVisitor, t.MinHoursBetween, t.CreatedBy,
                    t.CreatedAt, t.UpdatedAt,
                    shown = s?.Shown ?? 0, opened = s?.Opened ?? 0,
                    codesTotal = s?.CodesTotal ?? 0, codesIssued = s?.CodesIssued ?? 0
                };
            })
        });
    }

    /// <summary>
    /// Turns blank or whitespace-only input into null so optional fields store null rather than an
    /// empty string. For example, "  eur " becomes "eur", and ApplyAsync then upper-cases it to
    /// "EUR".
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Returns an error message, or null on success. Every field is overwritten, so an update
    /// replaces the whole trigger and omitted values fall back to defaults. The trigger is changed
    /// in memory before validation, and callers return before saving if an error comes back.
    /// </summary>
    private async Task<string?> ApplyAsync(Input input, CommerceTrigger t, CancellationToken ct)
    {
        t.Name = input.Name?.Trim() ?? "";
        t.Enabled = input.Enabled;
        t.Condition = input.Condition?.Trim().ToLowerInvariant() ?? "";
        t.CartValueAbove = input.CartValueAbove;
        t.Currency = Clean(input.Currency)?.ToUpperInvariant();
        // Defaults apply when a value is omitted: a 600-second delay, one message per visitor and
        // 24 hours between messages.
        t.DelaySeconds = input.DelaySeconds ?? 600;
        t.OnExitIntent = input.OnExitIntent;
        t.ProductMatch = Clean(input.ProductMatch);
        t.Message = input.Message?.Trim() ?? "";
        t.SenderName = Clean(input.SenderName);
        t.DiscountMode = input.DiscountMode?.Trim().ToLowerInvariant() ?? "none";
        // A static code is kept only in "static" mode, so switching to any other mode clears it.
        t.StaticCode = t.DiscountMode == "static" ? Clean(input.StaticCode) : null;
        t.Department = Clean(input.Department);
        t.OncePerVisitor = input.OncePerVisitor ?? true;
        t.MinHoursBetween = input.MinHoursBetween ?? 24;

        // Validation runs after trimming and lower-casing, so the rules see the normalised
        // condition and discount mode.
        var error = CommerceTriggerRules.Validate(t);
        if (error is not null) return error;

        // a department must name an existing one
        if (t.Department is not null
            && !(await _departments.GetAllAsync(ct)).Any(d => string.Equals(
                d.DepartmentName, t.Department, StringComparison.OrdinalIgnoreCase)))
            return "That department does not exist.";
        return null;
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Input input, CancellationToken ct)
    {
        if (input is null) return BadRequest(new { error = "Request body is required." });
        // Check returns a ready response when the feature is blocked and null otherwise.
        if (PaidFeatureResponse.Check(_gate, PaidFeature.CommerceTriggers) is { } blocked) return blocked;
        // Counts existing triggers before inserting, so with 100 already stored the next one is
        // refused.
        if ((await _repo.GetAllAsync(ct)).Count >= 100)
            return BadRequest(new { error = "Up to 100 e-commerce triggers." });

        // CreatedBy comes from the caller's name-identifier claim and is null if that claim is
        // absent.
        var t = new CommerceTrigger
        {
            CreatedBy = User.FindFirstValue(ClaimTypes.NameIdentifier),
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        var error = await ApplyAsync(input, t, ct);
        if (error is not null) return BadRequest(new { error });

        await _repo.SaveAsync(t, ct);
        await _audit.RecordAsync(HttpContext, "commerce-trigger.create", $"{t.TriggerId}:{t.Name}", ct: ct);
        return Ok(new { triggerId = t.TriggerId });
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] Input input, CancellationToken ct)
    {
        if (input is null) return BadRequest(new { error = "Request body is required." });
        var t = await _repo.GetAsync(id, ct);
        if (t is null) return NotFound(new { error = "No such trigger." });
        // a trigger that is off needs no licence to stay off, or to be edited before it is turned back on
        if (input.Enabled)
            if (PaidFeatureResponse.Check(_gate, PaidFeature.CommerceTriggers) is { } blocked) return blocked;
        var error = await ApplyAsync(input, t, ct);
        if (error is not null) return BadRequest(new { error });

        // UpdatedAt is stamped only after validation passes.
        t.UpdatedAt = DateTime.UtcNow;
        await _repo.SaveAsync(t, ct);
        await _audit.RecordAsync(HttpContext, "commerce-trigger.update",
            $"{t.TriggerId}:{t.Name}", $"enabled={t.Enabled}", ct);
        return Ok(new { triggerId = t.TriggerId });
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        // Looking the trigger up first gives a 404 for unknown ids and supplies the name for the
        // audit entry.
        var t = await _repo.GetAsync(id, ct);
        if (t is null) return NotFound(new { error = "No such trigger." });
        await _repo.DeleteAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "commerce-trigger.delete", $"{id}:{t.Name}", ct: ct);
        return NoContent();
    }

    /// <summary>Loads discount codes into the trigger.</summary>
    [HttpPost("{id:int}/codes")]
    public async Task<IActionResult> AddCodes(int id, [FromBody] CodesRequest request, CancellationToken ct)
    {
        if (PaidFeatureResponse.Check(_gate, PaidFeature.CommerceTriggers) is { } blocked) return blocked;
        var t = await _repo.GetAsync(id, ct);
        if (t is null) return NotFound(new { error = "No such trigger." });

        // Any invalid entry rejects the whole batch, and at most five bad entries are echoed back.
        var (codes, invalid) = CommerceTriggerRules.ParseCodes(request?.Codes);
        if (invalid.Count > 0)
            return BadRequest(new { error = $"Not a code (3-40 letters, digits, '-' or '_'): " + string.Join(", ", invalid.Take(5)) });
        if (codes.Count == 0) return BadRequest(new { error = "Paste at least one code." });
        // Codes already held count toward the cap. For example, 4980 held plus 20 pasted makes
        // exactly 5000 and is allowed, while 4990 plus 20 is refused.
        if (await _repo.CountCodesAsync(id, ct) + codes.Count > 5000)
            return BadRequest(new { error = "A trigger holds up to 5000 codes." });

        var added = await _repo.AddCodesAsync(id, codes, ct);
        await _audit.RecordAsync(HttpContext, "commerce-trigger.codes", $"{id}:{t.Name}",
            $"added={added}", ct);
        // The duplicate count is parsed codes minus codes actually added. For example, 10 pasted
        // with 7 added reports 3 duplicates.
        return Ok(new { added, duplicate = codes.Count - added });
    }

    /// <summary>
    /// Discards every code that has not gone out. Codes already issued are kept.
    /// </summary>
    [HttpDelete("{id:int}/codes")]
    public async Task<IActionResult> DeleteUnissuedCodes(int id, CancellationToken ct)
    {
        // Not gated by the paid feature, so unissued codes can be cleared without a licence.
        var t = await _repo.GetAsync(id, ct);
        if (t is null) return NotFound(new { error = "No such trigger." });
        var removed = await _repo.DeleteUnissuedCodesAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "commerce-trigger.codes-removed",
            $"{id}:{t.Name}", $"removed={removed}", ct);
        return Ok(new { removed });
    }

    /// <summary>
    /// Nullable fields get defaults in ApplyAsync. Enabled and OnExitIntent are plain bools, so a
    /// body that omits them binds false.
    /// </summary>
    public sealed record Input(
        string? Name, bool Enabled, string? Condition, decimal? CartValueAbove, string? Currency,
        int? DelaySeconds, bool OnExitIntent, string? ProductMatch, string? Message,
        string? SenderName, string? DiscountMode, string? StaticCode, string? Department,
        bool? OncePerVisitor, int? MinHoursBetween);

    /// <summary>
    /// Codes is one pasted block of text that CommerceTriggerRules.ParseCodes splits and checks.
    /// </summary>
    public sealed record CodesRequest(string? Codes);
}
