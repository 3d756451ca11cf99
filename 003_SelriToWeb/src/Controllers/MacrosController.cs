/*
 * Exposes REST endpoints to list, create, update, delete and run stored action lists ("macros")
 * for the calling user, who is identified by the NameIdentifier claim. Create and Update both pass
 * the request through BuildAsync. BuildAsync normalizes the name, checks visibility and
 * permission, validates the actions under the Safe scope and checks sharing, then returns an
 * unsaved Macro. The caller stamps the owner and timestamps on that Macro and persists it. Update,
 * Delete and Run report macros the caller cannot see as 404, and Update and Delete then apply
 * CanEdit. Run requires full conversation access, hands the stored actions to the executor and
 * audits a truncated outcome summary.
 */
using System.Security.Claims;
using SelriTo.Core.Automation;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using SelriTo.Core.Licensing;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>A supervisor's reusable macro library (M8 / D186): one-click server-side action lists. Personal macros edit
/// by their owner; team macros are visible to all and need macros.manage.</summary>
[ApiController]
[Route("api/v1/macros")]
[Authorize]
public class MacrosController : ControllerBase
{
    /// <summary>
    /// Create counts only the caller's own macros among those visible to them, so team macros owned
    /// by others do not count toward this cap.
    /// </summary>
    public const int MaxMacrosPerOwner = 100; // SEC-B — bound the unpaginated GetAll() list

    private readonly IAutomationRepository _repo;
    private readonly ISessionRepository _sessions;
    private readonly ConversationService _conversations;
    private readonly AutomationActionExecutor _executor;
    private readonly AutomationValidation _validation;
    private readonly AuditLogService _audit;

    public MacrosController(IAutomationRepository repo, ISessionRepository sessions,
        ConversationService conversations, AutomationActionExecutor executor,
        AutomationValidation validation, AuditLogService audit)
    {
        _repo = repo;
        _sessions = sessions;
        _conversations = conversations;
        _executor = executor;
        _validation = validation;
        _audit = audit;
    }

    /// <summary>
    /// Falls back to an empty string when the claim is absent, so the ownership comparisons then
    /// match only macros whose owner id is empty.
    /// </summary>
    private string Me => User.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty;

    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct) =>
        Ok((await _repo.GetMacrosVisibleToAsync(Me, ct)).Select(Dto));

    [HttpPost]
    [RequiresFeature(PaidFeature.Automation)]
    public async Task<IActionResult> Create([FromBody] MacroRequest request, CancellationToken ct)
    {
        // Validation runs before the quota check, so a malformed request gets its validation error
        // even when the caller is already at the limit.
        var (error, macro) = await BuildAsync(request, ct);
        if (error != null) return error;

        var existing = await _repo.GetMacrosVisibleToAsync(Me, ct);
        // With 100 own macros the count is 100 >= 100 and the request is refused; at 99 it
        // proceeds, so an owner ends with at most 100.
        if (existing.Count(m => m.OwnerId == Me) >= MaxMacrosPerOwner)
            return BadRequest(new { error = $"At most {MaxMacrosPerOwner} macros each." });

        // BuildAsync only validates, so the owner is set here; both timestamps get the same value
        // on creation.
        macro!.OwnerId = Me;
        macro.CreatedAt = macro.UpdatedAt = DateTime.UtcNow;
        var created = await _repo.CreateMacroAsync(macro, ct);
        await _audit.RecordAsync(HttpContext, "macro.create", created.MacroId.ToString(),
            $"{created.Name} ({created.Visibility})", ct);
        return Ok(Dto(created));
    }

    [HttpPut("{id:int}")]
    [RequiresFeature(PaidFeature.Automation)]
    public async Task<IActionResult> Update(int id, [FromBody] MacroRequest request, CancellationToken ct)
    {
        var current = await _repo.GetMacroAsync(id, ct);
        // A macro the caller cannot see returns 404 rather than 403, so another user's personal
        // macro looks the same as a missing id.
        if (current == null || !IsVisible(current)) return NotFound();
        if (!CanEdit(current)) return Forbid();

        // Passes the stored owner so the sharing check judges references against the macro's
        // owner, not the editor, for example when a macros.manage holder edits a team macro
        // someone else created.
        var (error, macro) = await BuildAsync(request, ct, owner: current.OwnerId);
        if (error != null) return error;
        // BuildAsync returns a fresh Macro, so id, owner and creation time are copied from the
        // stored row; switching a personal macro to team only gets here if BuildAsync's permission
        // check passed.
        macro!.MacroId = id;
        macro.OwnerId = current.OwnerId;
        macro.CreatedAt = current.CreatedAt;
        macro.UpdatedAt = DateTime.UtcNow;
        await _repo.UpdateMacroAsync(macro, ct);
        await _audit.RecordAsync(HttpContext, "macro.update", id.ToString(),
            $"{macro.Name} ({macro.Visibility})", ct);
        return Ok(Dto(macro));
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var current = await _repo.GetMacroAsync(id, ct);
        if (current == null || !IsVisible(current)) return NotFound();
        if (!CanEdit(current)) return Forbid();
        await _repo.DeleteMacroAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "macro.delete", id.ToString(), current.Name, ct);
        return Ok(new { success = true });
    }

    /// <summary>Run a macro against a conversation you can reply to. Every action goes through AutomationActionExecutor.</summary>
    [HttpPost("{id:int}/run")]
    [RequiresFeature(PaidFeature.Automation)]
    public async Task<IActionResult> Run(int id, [FromBody] RunRequest request, CancellationToken ct)
    {
        if (request == null) return BadRequest(new { error = "Request body is required." });
        var macro = await _repo.GetMacroAsync(id, ct);
        if (macro == null || !IsVisible(macro)) return NotFound();

        var session = await _sessions.GetByIdAsync(request.SessionId, ct);
        if (session == null) return NotFound(new { error = "Conversation not found." });
        // Anything short of Full access gets 403, even though the macro itself is visible to the
        // caller.
        if (await _conversations.GetAccessAsync(User, session, ct) != ConversationAccess.Full) return Forbid();

        var displayName = User.FindFirstValue(ClaimTypes.Name);
        // Actions are parsed from the stored JSON at run time, so the run uses what was saved. The
        // display name falls back to the user id when the Name claim is blank.
        var outcomes = await _executor.ExecuteAsync(request.SessionId, AutomationRules.ParseActions(macro.ActionsJson),
            new ActionRunOptions(Me, string.IsNullOrWhiteSpace(displayName) ? Me : displayName, HttpContext), ct);

        // success is true only when no outcome failed; an empty action list gives failed = 0 and
        // therefore success true.
        var failed = outcomes.Count(o => !o.Ok);
        // The audit detail joins each outcome as "type: detail" separated by semicolons, prefixed
        // by the macro name, and is cut to 2000 characters.
        await _audit.RecordAsync(HttpContext, "macro.run", request.SessionId.ToString(),
            Truncate($"{macro.Name}: {string.Join("; ", outcomes.Select(o => $"{o.Type}: {o.Detail}"))}", 2000), ct);

        return Ok(new
        {
            macroId = id,
            sessionId = request.SessionId,
            success = failed == 0,
            failed,
            results = outcomes.Select(o => new { type = o.Type, ok = o.Ok, detail = o.Detail })
        });
    }

    public sealed record MacroRequest(string Name, string? Visibility, List<RuleAction> Actions);
    public sealed record RunRequest(int SessionId);

    /// <summary>
    /// Returns either an error result or a new unsaved Macro, never both; when owner is omitted, as
    /// in Create, the sharing check uses the caller.
    /// </summary>
    private async Task<(IActionResult? Error, Macro? Macro)> BuildAsync(MacroRequest? request, CancellationToken ct, string? owner = null)
    {
        if (request == null) return (BadRequest(new { error = "Request body is required." }), null);
        var name = AutomationRules.NormalizeName(request.Name);
        if (name == null) return (BadRequest(new { error = $"Name must be 1-{AutomationLimits.MacroNameMax} characters." }), null);
        // A missing visibility defaults to personal; the input is trimmed and lowercased, so "
        // Team " is accepted as team.
        var visibility = (request.Visibility ?? "personal").Trim().ToLowerInvariant();
        if (visibility is not ("personal" or "team"))
            return (BadRequest(new { error = "visibility must be personal or team." }), null);
        // Uses StatusCode(403) with a message body rather than Forbid(), so the client receives
        // the explanation.
        if (visibility == "team" && !User.Can("macros.manage"))
            return (StatusCode(403, new { error = "Team macros need the 'Team macros' permission." }), null);

        // The parsed definition produced here feeds both the sharing check and the stored JSON, so
        // the normalized form is saved rather than the raw request list.
        var error = AutomationRules.ValidateActions(request.Actions, ActionScope.Safe, out var definition);
        if (error != null) return (BadRequest(new { error }), null);

        // A team macro referencing a personal note would reveal that personal note to anyone who can run it.
        var sharingError = await _validation.CheckActionsAsync(definition, User,
            isRule: false, shared: visibility == "team", owner: owner ?? Me, ct: ct);
        if (sharingError != null) return (BadRequest(new { error = sharingError }), null);

        return (null, new Macro { Name = name, Visibility = visibility, ActionsJson = AutomationRules.Serialize(definition) });
    }

    /// <summary>
    /// Team macros are visible to every caller; the personal-owner comparison ignores case.
    /// </summary>
    private bool IsVisible(Macro m) => m.Visibility == "team" || string.Equals(m.OwnerId, Me, StringComparison.OrdinalIgnoreCase);

    // A team macro is editable only by a macros.manage holder (decision 3): otherwise anyone could rewrite the shared
    // library to do something the reviewer never saw.
    private bool CanEdit(Macro m) => m.Visibility == "team"
        ? User.Can("macros.manage")
        : string.Equals(m.OwnerId, Me, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// canEdit is computed for the current caller, so the same macro reports different values to
    /// different users.
    /// </summary>
    private object Dto(Macro m) => new
    {
        macroId = m.MacroId,
        name = m.Name,
        visibility = m.Visibility,
        ownerId = m.OwnerId,
        actions = AutomationRules.ParseActions(m.ActionsJson),
        createdAt = m.CreatedAt,
        updatedAt = m.UpdatedAt,
        canEdit = CanEdit(m)
    };

    /// <summary>
    /// A 2500-character summary keeps its first 2000 characters; shorter strings are returned
    /// unchanged.
    /// </summary>
    private static string Truncate(string v, int max) => v.Length <= max ? v : v[..max];
}
