using System.Security.Claims;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Account-level security settings for administrators (and only them): who must
/// enrol an authenticator, which addresses agents and administrators may sign in
/// from, how long closed conversations are kept, and which are on legal hold.
/// </summary>
[ApiController]
[Route("api/v1/security")]
[Authorize(Roles = "Admin")]
[DenyAccessTokens]
public class SecurityController(ISettingsRepository settings, AuditLogService audit, IConfiguration config, IFeatureGate gate) : ControllerBase
{
    [HttpGet("two-factor")]
    public async Task<IActionResult> GetTwoFactor(CancellationToken ct)
    {
        var requirement = TwoFactorPolicy.Parse(await settings.LoadSettingAsync("Security.TwoFactor", ct));
        // How many accounts, agents and administrators, have no authenticator set up right now.
        int agentsWithout = 0, adminsWithout = 0;
        // Resolved optionally: without a registered user repository both counts stay 0 rather than
        // the request failing.
        if (HttpContext.RequestServices.GetService(typeof(IUserRepository)) is IUserRepository users)
            foreach (var user in await users.GetAllSampleUsersAsync(ct))
                if (!user.TotpEnabled || string.IsNullOrWhiteSpace(user.TotpSecret))
                    if (user.IsAdmin == 1) adminsWithout++;
                    else agentsWithout++;
        return Ok(new
        {
            require = TwoFactorPolicy.ToName(requirement),
            options = new[] { "off", "admins", "everyone" },
            agentsWithout,
            adminsWithout,
            exemptions = "Single sign-on sign-ins are exempt: your identity provider decides whether a second factor is asked for, so enforce MFA there. Password sign-ins (including administrators' break-glass password sign-in) are covered. Personal access tokens are not affected.",
            lockout = "Accounts the requirement covers that have not set up an authenticator are not locked out: at their next sign-in (or next request, if already signed in) they are taken to the set-up step and can do nothing else until it is done. They cannot switch two-factor off while it is required; an administrator can reset it from the Agents page.",
        });
    }

    [HttpPut("two-factor")]
    public async Task<IActionResult> SaveTwoFactor([FromBody] TwoFactorRequest request, CancellationToken ct)
    {
        if (!TwoFactorPolicy.TryParseName(request?.Require, out var requirement))
            return BadRequest(new { error = "require must be off, admins or everyone." });
        // Read before saving so the audit entry records the transition, for example "admins ->
        // everyone".
        var before = TwoFactorPolicy.Parse(await settings.LoadSettingAsync("Security.TwoFactor", ct));
        await settings.SaveSettingAsync("Security.TwoFactor", TwoFactorPolicy.Serialize(requirement), ct);
        await audit.RecordAsync(HttpContext, "security.two_factor_policy", "Security.TwoFactor", $"{TwoFactorPolicy.ToName(before)} -> {TwoFactorPolicy.ToName(requirement)}", ct);
        // Tell the caller whether THEIR OWN account now has to enrol, so the SPA can take
        // them to the set-up step instead of leaving them on a page that would then fail
        // on its first request.
        var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var mustEnrollSelf = false;
        if (!string.IsNullOrEmpty(currentUserId))
        {
            // Computed for the caller only; isAdmin is passed as true because this controller
            // admits administrators alone.
            var state = await SessionBinding.GetStateAsync(HttpContext.RequestServices, currentUserId, ct);
            // An SSO session never has to enrol here, matching the exemption text the GET returns.
            mustEnrollSelf = TwoFactorPolicy.MustEnrol(requirement, isAdmin: true, state.TotpEnabled, TwoFactorPolicy.IsSsoSession(User));
        }
        return Ok(new { require = TwoFactorPolicy.ToName(requirement), mustEnrollSelf });
    }

    // Which addresses agents and administrators may use the dashboard/app/agent API
    // from. Empty (the default) means every address.
    [HttpGet("ip-allowlist")]
    public async Task<IActionResult> GetIpAllowlist(CancellationToken ct)
    {
        var entries = IpAllowlist.Parse(await settings.LoadSettingAsync("Security.IpAllowlist", ct));
        var ip = ClientIp.Get(HttpContext);
        var disabled = config.GetValue<bool>("Security:IpAllowlist:Disabled");
        return Ok(new
        {
            entries,
            clientIp = ip,
            // Whether the address I'm using right now would get in: the server
            // refuses to save a list that excludes the saver's own address.
            clientAllowed = IpAllowlist.Allows(entries, ip),
            restricted = entries.Count > 0 && !disabled,
            // The emergency kill switch (appsettings / environment): when set, the list
            // is ignored server-side and the settings page must say so.
            disabled,
            licensed = gate.IsEnabled(PaidFeature.AdvancedSecurity),
            plan = "enterprise",
            maxEntries = 200,
            note = "Agents and administrators can sign in to the dashboard, the Windows app and the agent API only from these addresses (IPv4 or IPv6, single addresses or CIDR ranges such as 203.0.113.0/24). The chat widget and visitors are not affected. An empty list allows every address. You cannot save a list that leaves out your own current address. If SelriTo runs behind a reverse proxy, declare it in Network:TrustedProxies first, or every request will appear to come from the proxy. Locked out anyway? Set Security:IpAllowlist:Disabled = true in appsettings.json (or the environment variable Security__IpAllowlist__Disabled=true) and restart: the list is then ignored until you remove the setting.",
        });
    }

    [HttpPut("ip-allowlist")]
    public async Task<IActionResult> SaveIpAllowlist([FromBody] IpAllowlistRequest request, CancellationToken ct)
    {
        var (entries, error) = IpAllowlist.Normalize(request?.Cidrs ?? []);
        if (error is not null) return BadRequest(new { error });
        var ip = ClientIp.Get(HttpContext);
        // An empty list needs neither the self-lockout check nor the licence: clearing the
        // restriction must always be possible.
        if (entries.Count > 0)
        {
            // Refuse to save a list that would lock the saver out: enabling the
            // restriction (or saving one) must not be an instant self-lockout.
            if (!IpAllowlist.Allows(entries, ip))
            {
                // Audit the refused attempt too - it's exactly the trace an incident
                // review needs (who tried to apply which list, and from where).
                await audit.RecordAsync(HttpContext, "security.ip_allowlist_refused", "Security.IpAllowlist", "would have locked out the administrator saving it", ct);
                // Conflict rather than BadRequest, with a machine-readable reason and the address
                // the server saw, so the page can offer to add it.
                return Conflict(new { error = $"This list would lock you out: your current address ({ip}) is not in it. Add it (or its network) first. If every address you see is the same proxy address, set Network:TrustedProxies for your reverse proxy.", reason = "would_lock_out", clientIp = ip });
            }

            // Enforcing an address list on agent/admin sign-ins is the paid
            // "advanced security" feature; emptying the list stays possible
            // without it (downgrade-safe).
            var locked = PaidFeatureResponse.Check(gate, PaidFeature.AdvancedSecurity);
            if (locked is not null) return locked;
        }

        var before = IpAllowlist.Parse(await settings.LoadSettingAsync("Security.IpAllowlist", ct));
        await settings.SaveSettingAsync("Security.IpAllowlist", IpAllowlist.Serialize(entries), ct);
        // The audit value lists the actual networks - a count alone can't reconstruct
        // who a bad change would have admitted or locked out during an incident review.
        var listed = string.Join(" ", entries);
        // Both sides of the change are recorded; the listed networks are cut at 1500 characters
        // with "..." appended, so a 200-entry list can't grow the audit row without bound.
        await audit.RecordAsync(HttpContext, "security.ip_allowlist", "Security.IpAllowlist",
            $"{before.Count} -> {entries.Count} entries" + (entries.Count > 0 ? ": " + (listed.Length <= 1500 ? listed : listed[..1500] + "...") : " (no restriction)"), ct);
        // Returns the same shape as the GET, so the page refreshes clientAllowed and restricted
        // from one response.
        return await GetIpAllowlist(ct);
    }

    // --- Retention policy ------------------------------------------
    // Whether, and after how long, closed conversations are deleted.
    [HttpGet("retention")]
    public async Task<IActionResult> GetRetention(
        [FromServices] IConversationRetentionRepository repo, CancellationToken ct)
    {
        var current = ConversationRetention.Parse(await settings.LoadSettingAsync("Security.Retention", ct));
        // Falls back to 365 whenever the stored period is below the 30-day minimum, which includes
        // the 0 saved for a disabled policy; the page then previews a sensible default instead of
        // a zero-day cutoff.
        var days = current.Days >= 30 ? current.Days : 365;
        // How many conversations a run would remove right now, for whatever the
        // period currently selected is - so the settings page can say so before a
        // number is ever saved.
        var cutoff = ConversationRetention.Cutoff(days, DateTime.UtcNow);
        return Ok(new
        {
            enabled = current.Enabled,
            days = current.Enabled ? current.Days : (int?)null,
            minDays = 30,
            maxDays = 3650,
            defaultDays = days,
            expiredCount = await repo.CountExpiredAsync(cutoff, ct),
            heldCount = await repo.CountHeldExpiredAsync(cutoff, ct),
            note = "Closed conversations whose last activity is older than this are deleted for good, with their messages, files, notes, attributes and history - once a day, in the background. Open, pending and snoozed conversations are never deleted, and neither is any conversation on legal hold. Contacts are kept. Each run is recorded in the audit log (counts only).",
        });
    }

    /// <summary>
    /// How many conversations a given period would remove - for the settings page to
    /// fill the confirmation with a real number BEFORE anything is saved. Read-only.
    /// </summary>
    [HttpGet("retention/preview")]
    public async Task<IActionResult> PreviewRetention(
        [FromQuery] int days, [FromServices] IConversationRetentionRepository repo, CancellationToken ct)
    {
        // Validated as if enabled, so previews obey the same period limits a save would.
        var error = ConversationRetention.Validate(enabled: true, days);
        if (error is not null) return BadRequest(new { error });

        var cutoff = ConversationRetention.Cutoff(days, DateTime.UtcNow);
        return Ok(new
        {
            days,
            cutoff,
            expiredCount = await repo.CountExpiredAsync(cutoff, ct),
            heldCount = await repo.CountHeldExpiredAsync(cutoff, ct),
        });
    }

    [HttpPut("retention")]
    public async Task<IActionResult> SaveRetention(
        [FromBody] RetentionRequest request, [FromServices] IConversationRetentionRepository repo, CancellationToken ct)
    {
        // Checked explicitly because the body is a record with a bool and int that would otherwise
        // be read from a null reference.
        if (request is null) return BadRequest(new { error = "Request body is required." });
        var error = ConversationRetention.Validate(request.Enabled, request.Days);
        if (error is not null) return BadRequest(new { error });

        var before = ConversationRetention.Parse(await settings.LoadSettingAsync("Security.Retention", ct));
        if (request.Enabled)
        {
            // Saving starts an IRREVERSIBLE deletion the moment the next run fires -
            // so saving the policy must ask, not just take the number. The page
            // calls the preview first, shows the count, and only then sends the
            // request again confirmed: one switch of a toggle can never remove
            // data without the operator having seen how much first. Conflict,
            // because nothing about the request itself is wrong - it would do
            // something destructive.
            var cutoff = ConversationRetention.Cutoff(request.Days, DateTime.UtcNow);
            // Counted against the requested period, not the saved one, so the number in the
            // conflict matches what this save would delete.
            var affected = await repo.CountExpiredAsync(cutoff, ct);
            // Switching retention on with a period the policy already allows is a toggle,
            // not a judgement: confirming it again could not remove anything more than it
            // already would. Shortening it does, and stays guarded.
            var wouldLoosen = before.Enabled && request.Days >= before.Days;
            if (!request.Confirm && !wouldLoosen)
                return Conflict(new
                {
                    error = $"{affected} closed conversation(s) are older than {request.Days} days and would be deleted at the next run. Confirm to switch the policy on.",
                    reason = "confirm_required",
                    affected,
                    heldCount = await repo.CountHeldExpiredAsync(cutoff, ct),
                });
        }

        // Days is stored as 0 whenever the policy is off, so a disabled policy never keeps a stale
        // period.
        var settings2 = new RetentionSettings(request.Enabled, request.Enabled ? request.Days : 0);
        await settings.SaveSettingAsync("Security.Retention", ConversationRetention.Serialize(settings2), ct);
        await audit.RecordAsync(HttpContext, "security.retention", "Security.Retention", settings2.Enabled ? $"on, days={settings2.Days}" : "off", ct);
        return Ok(new { enabled = settings2.Enabled, days = settings2.Enabled ? settings2.Days : (int?)null });
    }

    /// <summary>The same run the background service does, on demand - for trying a
    /// policy out and for dealing with a backlog. One run at a time.</summary>
    private static readonly SemaphoreSlim RunGate = new(1, 1);

    [HttpPost("retention/run")]
    public async Task<IActionResult> RunRetention(CancellationToken ct)
    {
        // Refuses to run while the policy is off, so an on-demand run can never use a period
        // nobody saved.
        var current = ConversationRetention.Parse(await settings.LoadSettingAsync("Security.Retention", ct));
        if (!current.Enabled) return BadRequest(new { error = "The retention policy is off: switch it on first." });

        // A zero timeout makes WaitAsync return at once instead of queueing, so a second
        // concurrent request gets 409 rather than waiting. The gate is static, so it is shared by
        // every request to this process.
        var entered = await RunGate.WaitAsync(0, ct);
        if (!entered) return Conflict(new { error = "A retention run is already in progress." });
        try
        {
            // The Release in the finally block runs only when the gate was entered; the early
            // Conflict return above never reaches it, so the count can't go above one.
            var result = await ConversationRetention.RunOnceAsync(HttpContext.RequestServices, DateTime.UtcNow, 200, ct);
            return Ok(new
            {
                conversations = result.Conversations, messages = result.Messages,
                attachments = result.Attachments, related = result.Related,
                held = result.Held, batches = result.Batches,
            });
        }
        finally { RunGate.Release(); }
    }

    // --- Legal holds ------------------------------------------------
    [HttpGet("legal-holds")]
    public async Task<IActionResult> GetLegalHolds([FromServices] IConversationRetentionRepository repo, CancellationToken ct)
    {
        var holds = await repo.GetHoldsAsync(ct);
        return Ok(holds.Select(h => new { h.SessionId, h.Reason, h.HeldBy, h.HeldAt }));
    }

    [HttpPost("legal-holds")]
    public async Task<IActionResult> SetLegalHold(
        [FromBody] LegalHoldRequest request, [FromServices] IConversationRetentionRepository repo, CancellationToken ct)
    {
        // SessionId 0 or negative, which is also what a missing field binds to, is rejected before
        // any lookup.
        if (request is null || request.SessionId <= 0) return BadRequest(new { error = "sessionId is required." });
        // The null-conditional makes a missing reason allowed; only an over-long one is refused.
        if (request.Reason?.Length > 200) return BadRequest(new { error = "The reason is limited to 200 characters." });
        // Refuse a hold on a conversation that doesn't exist.
        if (!await repo.ConversationExistsAsync(request.SessionId, ct))
            return NotFound(new { error = $"There is no conversation {request.SessionId}." });

        // Falls back to "admin" when the caller has no name identifier claim, so HeldBy is never
        // null.
        var who = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "admin";
        await repo.SetHoldAsync(request.SessionId, who, request.Reason, ct);
        // The session id is the audit target and the reason its value, so a hold can be traced to
        // its conversation.
        await audit.RecordAsync(HttpContext, "retention.hold", request.SessionId.ToString(), request.Reason, ct);
        return Ok(new { request.SessionId, isOnHold = true });
    }

    [HttpDelete("legal-holds/{sessionId:int}")]
    public async Task<IActionResult> ReleaseLegalHold(int sessionId, [FromServices] IConversationRetentionRepository repo, CancellationToken ct)
    {
        // Release reports false for a conversation not on hold; that becomes 404, and no audit
        // entry is written for it.
        var removed = await repo.ReleaseHoldAsync(sessionId, ct);
        if (!removed) return NotFound(new { error = $"Conversation {sessionId} is not on legal hold." });

        await audit.RecordAsync(HttpContext, "retention.release", sessionId.ToString(), null, ct);
        return NoContent();
    }

    public sealed record TwoFactorRequest(string Require);
    public sealed record IpAllowlistRequest(string[] Cidrs);
    public sealed record RetentionRequest(bool Enabled, int Days, bool Confirm = false);
    public sealed record LegalHoldRequest(int SessionId, string? Reason);
}
