using System.Security.Claims;
using System.Security.Cryptography;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Integrations.DashboardApps;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Admin-configured iframe dashboard apps (metabase, posthog, …) — see DashboardAppRules.cs for the
/// security model. Reads are open to any authenticated agent (the command-center cards are the
/// only consumer; knowing an iframe URL isn't itself a secret), mutations are admin-only.
/// </summary>
[ApiController]
[Route("api/v1/dashboard-apps")]
[Authorize]
public class DashboardAppsController : ControllerBase
{
    private readonly ISettingsRepository _settings;
    private readonly DashboardAppOrigins _origins;
    private readonly AuditLogService _audit;

    public DashboardAppsController(ISettingsRepository settings, DashboardAppOrigins origins, AuditLogService audit)
    {
        _settings = settings;
        _origins = origins;
        _audit = audit;
    }

    private async Task<List<DashboardApp>> LoadAsync(CancellationToken ct)
    {
        var json = await _settings.LoadSettingAsync("DashboardApps.Config", ct);
        return DashboardAppRules.Parse(json);
    }

    private async Task SaveAsync(List<DashboardApp> apps, CancellationToken ct)
    {
        await _settings.SaveSettingAsync("DashboardApps.Config", DashboardAppRules.Serialize(apps), ct);
        // The origins cache is refreshed only after the setting is saved, so it never holds apps
        // that failed to persist.
        _origins.Set(apps); // live CSP update — no restart needed
    }

    // -- reads ----------------------------------------------------------------

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] string? origin, CancellationToken ct)
    {
        // The requesting console's own origin, used to specialize each app's sandbox
        // (strictly stronger than the generic sandbox when it cleanly separates the two).
        var dashboardOrigin = string.IsNullOrWhiteSpace(origin)
            ? $"{Request.Scheme}://{Request.Host}"
            : origin;
        var apps = await LoadAsync(ct);
        return Ok(apps.Select(a =>
        {
            // Stored entries are validated again on every read, because the saved setting may hold
            // entries that no longer pass. An invalid entry is still listed, with valid=false, a
            // null origin and the generic sandbox, instead of being dropped.
            var valid = DashboardAppRules.Validate(a.Name, a.Url, out _, out var uri) == null;
            var appOrigin = valid ? DashboardAppRules.Origin(uri!) : null;
            var sandbox = appOrigin == null
                ? "allow-scripts allow-forms allow-popups"
                : DashboardAppRules.Sandbox(appOrigin, dashboardOrigin);
            return new { a.Id, a.Name, a.Url, origin = appOrigin, sandbox, valid, a.CreatedAt };
        }));
    }

    // -- mutations (admin only) ----------------------------------------------

    [HttpPost]
    [Authorize(Roles = "Admin")]
    [DenyAccessTokens]
    public async Task<IActionResult> Create([FromBody] AppRequest request, CancellationToken ct)
    {
        if (request == null)
            return BadRequest(new { error = "Request body is required." });

        var problem = DashboardAppRules.Validate(request.Name, request.Url, out var name, out var uri);
        if (problem != null)
            return BadRequest(new { error = problem });

        var apps = await LoadAsync(ct);
        // Up to 20 apps are allowed. The count is taken before the new app is added, so a 21st
        // create is rejected.
        if (apps.Count >= DashboardAppRules.MaxApps)
            return BadRequest(new { error = $"Up to {DashboardAppRules.MaxApps} dashboard apps." });

        // Names are unique without regard to case, so "Metabase" and "metabase" conflict. The name
        // compared is the one Validate returned, not the raw request value.
        if (apps.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            return Conflict(new { error = "An app with that name already exists." });

        // The id is 6 random bytes as lowercase hex, which gives 12 characters. Update and Delete
        // match it exactly, with case counting.
        var app = new DashboardApp
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
            Name = name!,
            Url = uri!.ToString(),
            CreatedAt = DateTime.UtcNow,
        };
        apps.Add(app);
        // Save comes before the audit record, so a failed save leaves nothing audited. If the
        // audit call fails after the save, the change stays without a record.
        await SaveAsync(apps, ct);
        await _audit.RecordAsync(HttpContext, "dashboard_app.create", name, DashboardAppRules.Origin(uri!), ct);
        return Ok(app);
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Admin")]
    [DenyAccessTokens]
    public async Task<IActionResult> Update(string id, [FromBody] AppRequest request, CancellationToken ct)
    {
        if (request == null)
            return BadRequest(new { error = "Request body is required." });

        var apps = await LoadAsync(ct);
        // Id lookup runs before validation, so an unknown id returns 404 even when the body is
        // also invalid.
        var app = apps.FirstOrDefault(a => a.Id == id);
        if (app == null)
            return NotFound();

        var problem = DashboardAppRules.Validate(request.Name, request.Url, out var name, out var uri);
        if (problem != null)
            return BadRequest(new { error = problem });

        // The app being updated is left out of the check, so keeping its own name, or changing
        // only its case, is allowed.
        if (apps.Any(a => a.Id != id && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            return Conflict(new { error = "An app with that name already exists." });

        app.Name = name!;
        app.Url = uri!.ToString();
        await SaveAsync(apps, ct);
        await _audit.RecordAsync(HttpContext, "dashboard_app.update", name!, DashboardAppRules.Origin(uri!), ct);
        return Ok(app);
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin")]
    [DenyAccessTokens]
    public async Task<IActionResult> Delete(string id, CancellationToken ct)
    {
        var apps = await LoadAsync(ct);
        var app = apps.FirstOrDefault(a => a.Id == id);
        if (app == null)
            return NotFound();

        apps.Remove(app);
        await SaveAsync(apps, ct);
        // The name is recorded from the entry that was removed. The origin is null here, since a
        // delete has no URL to validate.
        await _audit.RecordAsync(HttpContext, "dashboard_app.delete", app.Name, null, ct);
        return Ok(new { success = true });
    }

    // -- host context (the read side of the window.selrito bridge) -------------

    /// <summary>
    /// What an own-origin dashboard app is allowed to know about the support session it's
    /// opened under — driven by the console through the iframe bridge
    /// (`window.selrito.getSessionContext()`), never queried by the app directly. Reuses the
    /// exact same access rules the session detail endpoint uses, so an agent can't ask
    /// about a session they couldn't open themselves.
    /// </summary>
    [HttpGet("context/{sessionId:int}")]
    public async Task<IActionResult> Context(
        int sessionId,
        [FromServices] ISessionRepository sessions,
        [FromServices] ConversationService conversations,
        [FromServices] IMessageRepository messages,
        [FromServices] IContactRepository contacts,
        [FromServices] IChannelRepository channels,
        [FromServices] IUserRepository users,
        [FromServices] ContactService contactService,
        CancellationToken ct)
    {
        var session = await sessions.GetByIdAsync(sessionId, ct);
        if (session == null)
            return NotFound();
        // The access check runs before any contact linking or message read, so a forbidden agent
        // never causes a session to be linked or its messages to be loaded.
        if ((await conversations.GetAccessAsync(User, session, ct)) == ConversationAccess.None)
            return Forbid();

        // Same linking the session detail endpoint does, so a session opened here gets an
        // identity column even if it was never opened in the web UI first.
        var contactId = session.ContactId ?? await contactService.LinkSessionAsync(sessionId, ct);
        var contact = contactId != null ? await contacts.GetAsync(contactId.Value, ct) : null;
        // At most 200 messages are loaded for the context.
        var rows = await messages.GetBySessionIdAsync(sessionId, 200, ct);

        var channelKind = "web";
        if (session.InboxId is int inboxId)
        {
            // A session with an inbox id that matches no inbox is reported as "channel". A session
            // with no inbox id at all stays "web".
            var inbox = (await channels.GetInboxesAsync(ct)).FirstOrDefault(i => i.InboxId == inboxId);
            channelKind = inbox?.ChannelType ?? "channel";
        }

        // The agent's login rides along as the support id so a dashboard app can pin its
        // embedding link to the same identity scope the console uses.
        var login = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
        // With no name-identifier claim the login is the empty string and no user lookup is made,
        // so email comes through as null.
        SampleUser? user = string.IsNullOrEmpty(login) ? null : await users.GetSampleUserByLoginAsync(login, ct);

        // Only a contact that has not been erased is passed on; an erased contact is sent as null,
        // so the app sees no identity fields for it.
        return Ok(DashboardAppContext.Build(
            session,
            contact is { ErasedAt: null } ? contact : null,
            rows,
            agentId: login,
            agentName: User.FindFirstValue(ClaimTypes.Name) ?? login,
            agentEmail: string.IsNullOrEmpty(user?.Email) ? null : user!.Email,
            channel: channelKind));
    }

    public sealed class AppRequest
    {
        public string? Name { get; set; }
        public string? Url { get; set; }
    }
}
