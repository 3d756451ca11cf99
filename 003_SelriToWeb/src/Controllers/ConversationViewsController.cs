/*
 * Serves the caller's saved conversation views over HTTP: listing, creating, updating and deleting
 * them. List puts a virtual participating entry first, then adds each view the repository returns
 * as visible to the caller, with an optional live conversation count from the session repository.
 * Create checks the name, filters, sharing right and per-pool limit before anything is stored.
 * Update and Delete load the view, answer 404 when the caller cannot see it, then check edit
 * rights. Changes that leave a view shared go to the audit log, and identity and permissions are
 * read from the request's claims on every call.
 */
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// A caller's saved Conversations views — personal and team-shared — kept on the server.
///
/// A personal view is visible only to its owner. A shared view is visible and usable by the
/// whole team, and changeable only by an agent who can manage every conversation.
///
/// Filters are stored in their saved wire form (<see cref="ConversationViewFilters"/>). The owner
/// is always the caller's own identity from the token, never a client field.
/// </summary>
[ApiController]
[Route("api/v1/conversation-views")]
[Authorize]
public class ConversationViewsController(
    IConversationViewRepository views,
    ISessionRepository sessions,
    AuditLogService audit) : ControllerBase
{
    /// <summary>
    /// String id of the virtual view; stored views use their integer id as a string, which can
    /// never equal this key.
    /// </summary>
    public const string ParticipatingKey = "participating";

    /// <summary>
    /// With no name-identifier claim this is the empty string, so ownership checks then match only
    /// views whose OwnerId is empty.
    /// </summary>
    private string Me => User.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty;

    /// <summary>Who may share a view and change a shared one — i.e. who sees every conversation.</summary>
    private bool CanShare => Permissions.Can(User, "conversations.manage");

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] bool counts = true, CancellationToken ct = default)
    {
        // Taken once so every count in this one response is computed against the same instant.
        var now = DateTime.UtcNow;
        var canSeeAll = Permissions.Can(User, "conversations.manage");

        var rows = await views.GetVisibleAsync(Me, ct);

        // Participating is a virtual view (the supervisor monitor link), listed first and
        // counted alongside the rest.
        var result = new List<object>
        {
            new
            {
                // A null viewId marks an entry with no stored row; the PUT and DELETE routes take
                // only integers, so it cannot be changed through them.
                viewId = (int?)null,
                id = ParticipatingKey,
                name = "Participating",
                system = true,
                shared = false,
                mine = true,
                canEdit = false,
                filters = JsonSerializer.Deserialize<JsonElement>(ConversationViewFilters.Serialize(new ViewFilters { Status = "open" })),
                count = counts ? (await CountAsync(new ViewFilters { Status = "open" }, participating: Me)) : (int?)null,
            },
        };

        foreach (var v in rows)
        {
            // The returned filters are what Serialize makes of Read's result, not the raw stored
            // JSON.
            var f = ConversationViewFilters.Read(v.FiltersJson);
            result.Add(new
            {
                viewId = (int?)v.ViewId,
                id = v.ViewId.ToString(),
                name = v.Name,
                system = false,
                shared = v.Shared,
                mine = string.Equals(v.OwnerId, Me, StringComparison.OrdinalIgnoreCase),
                canEdit = CanEdit(v),
                filters = JsonSerializer.Deserialize<JsonElement>(ConversationViewFilters.Serialize(f)),
                count = counts ? await CountAsync(f) : (int?)null,
            });
        }

        // canShare lets the client decide whether to offer sharing before it sends a request.
        return Ok(new { canShare = CanShare, views = result });

        // When counts is false this returns null without querying; participating is passed only
        // for the virtual view.
        async Task<int?> CountAsync(ViewFilters f, string? participating = null) =>
            counts
                ? await sessions.CountConversationsAsync(
                    ConversationViewFilters.ToQuery(f, Me, canSeeAll, now, participating),
                    ct)
                : (int?)null;
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] ViewRequest? request, CancellationToken ct)
    {
        // A missing body or a literal JSON null binds to null here.
        if (request is null)
            return BadRequest(new { error = "Request body is required." });

        // CleanName returns either a trimmed name or an error, never both.
        var name = CleanName(request.Name, out var nameError);
        if (nameError != null)
            return BadRequest(new { error = nameError });

        if (!ConversationViewFilters.TryParse(request.Filters, out var filters, out var filtersError))
            return BadRequest(new { error = filtersError });

        // A null or false Shared both mean a personal view.
        var shared = request.Shared == true;
        if (shared && !CanShare)
            return Forbidden("Only administrators and agents who manage all conversations can share views with the team.");

        // Limits are per pool: shared views are counted across the team and personal views per
        // owner. With 29 existing the 30th is created; with 30 the request is rejected.
        var count = shared ? await views.CountSharedAsync(ct) : await views.CountOwnedAsync(Me, ct);
        if (count >= 30)
            return BadRequest(new { error = $"At most 30 {(shared ? "shared" : "personal")} views." });

        // OwnerId is cut to its first 50 characters.
        var view = await views.AddAsync(new ConversationView
        {
            Name = name!,
            OwnerId = Me.Length <= 50 ? Me : Me[..50],
            Shared = shared,
            FiltersJson = ConversationViewFilters.Serialize(filters),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        }, ct);

        // Only shared views are audited; personal views are not logged.
        if (shared)
            await audit.RecordAsync(HttpContext, "conversation_view.create",
                view.ViewId.ToString(), $"shared \"{view.Name}\"", ct);

        return Ok(Dto(view));
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] ViewRequest? request, CancellationToken ct)
    {
        if (request is null)
            return BadRequest(new { error = "Request body is required." });

        var view = await views.GetAsync(id, ct);
        // A view the caller cannot see gets 404 rather than 403, so another person's personal view
        // looks the same as a missing id.
        if (view is null || !IsVisible(view)) return NotFound();

        if (!CanEdit(view))
            return Forbidden("Only administrators and agents who manage all conversations can change a shared view.");

        // Each field is optional and null leaves it unchanged, but a name that is given must still
        // pass CleanName, so "  " is rejected.
        if (request.Name is not null)
        {
            var name = CleanName(request.Name, out var err);
            if (err != null) return BadRequest(new { error = err });
            view.Name = name!;
        }

        if (request.Filters is { } raw)
        {
            if (!ConversationViewFilters.TryParse(raw, out var filters, out var err))
                return BadRequest(new { error = err });
            view.FiltersJson = ConversationViewFilters.Serialize(filters);
        }

        // CanEdit has already passed, so unsharing already required CanShare; this check matters
        // when an owner without that right tries to share a personal view. Sending the current
        // value is allowed.
        if (request.Shared is { } shared)
        {
            // Flipping sharing moves the view between visibility rules, so it needs the same
            // authority as creating a shared view — a personal editor does not get to escalate.
            if (shared != view.Shared)
            {
                if (!CanShare)
                    return Forbidden("Only administrators and agents who manage all conversations can share views with the team.");
                view.Shared = shared;
            }
        }

        // Set even when the request changed nothing.
        view.UpdatedAt = DateTime.UtcNow;
        await views.UpdateAsync(view, ct);

        // Audited by the resulting state: sharing a view is logged, but unsharing it is not.
        if (view.Shared)
            await audit.RecordAsync(HttpContext, "conversation_view.update",
                id.ToString(), $"shared \"{view.Name}\"", ct);

        return Ok(Dto(view));
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var view = await views.GetAsync(id, ct);
        if (view is null || !IsVisible(view)) return NotFound();

        if (!CanEdit(view))
            return Forbidden("Only administrators and agents who manage all conversations can delete a shared view.");

        await views.DeleteAsync(id, ct);

        if (view.Shared)
            await audit.RecordAsync(HttpContext, "conversation_view.delete",
                id.ToString(), $"shared \"{view.Name}\"", ct);

        return NoContent();
    }

    /// <summary>A view is visible to its owner and, when shared, to everyone.</summary>
    private bool IsVisible(ConversationView v) =>
        v.Shared || string.Equals(v.OwnerId, Me, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A personal view is its owner's alone. A shared view is changeable by anyone authorised
    /// to share one.
    /// </summary>
    private bool CanEdit(ConversationView v) =>
        v.Shared ? CanShare : string.Equals(v.OwnerId, Me, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims first, so "  Sales  " becomes "Sales" and the 60-character limit counts only the
    /// trimmed text; a whitespace-only name fails as required.
    /// </summary>
    private static string? CleanName(string? raw, out string? error)
    {
        var name = raw?.Trim();
        error = string.IsNullOrEmpty(name) ? "name is required."
              : name.Length > 60           ? "name must be at most 60 characters."
              : name.Any(char.IsControl)   ? "name cannot contain control characters."
              : null;
        return error != null ? null : name;
    }

    /// <summary>
    /// Filters come straight from the stored JSON and no count is included, unlike the List
    /// entries.
    /// </summary>
    private object Dto(ConversationView v) => new
    {
        viewId = v.ViewId,
        id = v.ViewId.ToString(),
        name = v.Name,
        system = false,
        shared = v.Shared,
        mine = string.Equals(v.OwnerId, Me, StringComparison.OrdinalIgnoreCase),
        canEdit = CanEdit(v),
        filters = JsonSerializer.Deserialize<JsonElement>(v.FiltersJson),
    };

    /// <summary>
    /// Returns 403 with a JSON error body in the same shape as the BadRequest responses.
    /// </summary>
    private ObjectResult Forbidden(string error) => StatusCode(403, new { error });

    /// <summary>
    /// All properties are nullable so Update can tell an omitted field from a supplied one.
    /// </summary>
    public sealed class ViewRequest
    {
        public string? Name { get; set; }
        public JsonElement? Filters { get; set; }
        public bool? Shared { get; set; }
    }
}
