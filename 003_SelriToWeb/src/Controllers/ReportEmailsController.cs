using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Scheduled "daily/weekly performance report" subscriptions (issue #22).
/// </summary>
[ApiController]
[Route("api/v1/report-emails")]
[Authorize(Policy = "perm:reports.view")]
public class ReportEmailsController : ControllerBase
{
    public const string OffFrequency = "off";

    private readonly IReportEmailRepository _repo;
    private readonly IUserRepository _users;
    private readonly ISettingsRepository _settings;
    private readonly IReportEmailTransport _transport;
    private readonly ReportEmailStatus _status;
    private readonly AuditLogService _audit;
    private readonly IConversationViewRepository? _prefs;

    public ReportEmailsController(
        IReportEmailRepository repo, IUserRepository users, ISettingsRepository settings,
        IReportEmailTransport transport, ReportEmailStatus status, AuditLogService audit,
        IConversationViewRepository? prefs = null)
    {
        _repo = repo;
        _users = users;
        _settings = settings;
        _transport = transport;
        _status = status;
        _audit = audit;
        _prefs = prefs;
    }

    private string Me =>
        User.FindFirstValue(ClaimTypes.NameIdentifier);

    public static string? Validate(SubscriptionRequest request)
    {
        if (request is null)
        {
            return "Request body is required.";
        }

        // Trim and lower-case first, so " Weekly " and "WEEKLY" pass; a null frequency is compared
        // as null and is not "off".
        var frequency = request.Frequency?.Trim().ToLowerInvariant();
        if (frequency != OffFrequency && !ReportEmailSchedule.IsFrequency(frequency!))
        {
            return "frequency must be off, daily or weekly.";
        }
        // Hour and weekday are optional here; null skips the range check and SaveAsync fills them
        // in later.
        if (request.SendHour is < 0 or > 23)
        {
            return "sendHour must be 0 to 23.";
        }
        if (request.Weekday is < 0 or > 6)
        {
            return "weekday must be 0 (Sunday) to 6 (Saturday).";
        }
        return null;
    }

    /// <summary>
    /// Whether the SMTP transport is configured, and when the scheduler last found that not. Saving a
    /// schedule still works without it, rows are sent once it is configured; the Reports tab shows
    /// the notice so a nice-looking saved schedule is not mistaken for one that will arrive.
    /// </summary>
    private async Task<object> StatusAsync(CancellationToken ct) => new
    {
        configured = await _transport.IsConfiguredAsync(ct),
        lastCheckedUtc = _status.LastCheckedUtc,
        smtpMissingSinceUtc = _status.SmtpMissingSinceUtc,
    };

    /// <summary>The zone an agent's schedule runs in: their own, else UTC, which keeps old deployments sending when they were.</summary>
    private async Task<string> ZoneOfAsync(string? login, CancellationToken ct)
    {
        // The preference repository is optional; without it every agent runs in UTC.
        var zone = _prefs is not null
            ? (await _prefs.GetPreferenceAsync(login!, ct))?.TimeZoneId
            : null;
        // A blank or unknown zone id falls back to "UTC", so a bad stored preference never reaches
        // the scheduler as is.
        return AgentTimeZone.Resolve(zone) is null ? "UTC" : zone!.Trim();
    }

    /// <summary>One agent's own schedule, for the supervisor's "My schedule" panel.</summary>
    private static object View(ReportEmailSubscription? subscription) => subscription is null
        ? new { frequency = OffFrequency, sendHour = 8, weekday = 1 }
        : new { frequency = subscription.Frequency, sendHour = subscription.SendHour, weekday = subscription.Weekday };

    [HttpGet("me")]
    public async Task<IActionResult> GetMine(CancellationToken ct)
    {
        var me = Me;
        if (string.IsNullOrWhiteSpace(me))
        {
            return Unauthorized();
        }

        var agent = await _users.GetSampleUserByLoginAsync(me, ct);
        var last = await _repo.LastSentAsync(ct);

        return Ok(new
        {
            schedule = View(await _repo.GetAsync(me, ct)),
            timeZoneId = await ZoneOfAsync(me, ct),
            email = agent?.Email,
            emailSet = agent is not null && ReportEmailRecipients.HasEmail(agent),
            lastSentUtc = last.TryGetValue(me, out var sent) ? (DateTime?)sent : null,
            status = await StatusAsync(ct),
        });
    }

    [HttpPut("me")]
    public async Task<IActionResult> SaveMine([FromBody] SubscriptionRequest request, CancellationToken ct)
    {
        var me = Me;
        if (string.IsNullOrWhiteSpace(me))
        {
            return Unauthorized();
        }
        return await SaveAsync(me, request, ct);
    }

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var (agents, definitions, assignments) = await AgentsAsync(ct);
        var last = await _repo.LastSentAsync(ct);
        var rows = await _repo.ListAsync(ct);

        var recipients = new List<object>();
        foreach (var row in rows)
        {
            // A row whose login no longer matches any user is kept in the list and marked
            // "unknown-agent" instead of dropped.
            agents.TryGetValue(row.AgentUserId, out var agent);
            // Permission is checked before email, so an agent missing both shows
            // "no-reports-permission".
            var state = agent is null
                ? "unknown-agent"
                : !ReportEmailRecipients.CanReceive(agent, definitions, assignments)
                    ? "no-reports-permission"
                    : !ReportEmailRecipients.HasEmail(agent)
                        ? "no-email"
                        : "ok";

            recipients.Add(new
            {
                agentUserId = row.AgentUserId,
                nickName = agent?.NickName,
                frequency = row.Frequency,
                sendHour = row.SendHour,
                weekday = row.Weekday,
                timeZoneId = await ZoneOfAsync(row.AgentUserId, ct),
                lastSentUtc = last.TryGetValue(row.AgentUserId, out var sent) ? (DateTime?)sent : null,
                state,
            });
        }

        // "State" rather than the bare address: the page needs the difference between "no eligible
        // agents for this slot yet" (nobody with the permission and an address) and "that agent has
        // no email" without making a second request per row.
        var eligibleAgents = agents.Values
            .Where(a => ReportEmailRecipients.CanReceive(a, definitions, assignments))
            .OrderBy(a => a.NickName, StringComparer.OrdinalIgnoreCase)
            .Select(a => new
            {
                loginName = a.LoginName,
                nickName = a.NickName,
                emailSet = ReportEmailRecipients.HasEmail(a),
            });

        return Ok(new { status = await StatusAsync(ct), recipients, eligibleAgents });
    }

    [HttpPut("{login}")]
    public Task<IActionResult> Save(
        string login,
        [FromBody] SubscriptionRequest request,
        CancellationToken ct) => SaveAsync(login.Trim(), request, ct);

    [HttpDelete("{login}")]
    public async Task<IActionResult> Delete(string login, CancellationToken ct)
    {
        await _repo.DeleteAsync(login.Trim(), ct);
        await _audit.RecordAsync(HttpContext, "report-email.delete", login.Trim(), null, ct);
        return NoContent();
    }

    private async Task<IActionResult> SaveAsync(
        string login,
        SubscriptionRequest request,
        CancellationToken ct)
    {
        var error = Validate(request);
        if (error is not null)
        {
            return BadRequest(new { message = error });
        }

        // Validate has already refused a null frequency, so the null-forgiving operator holds
        // here.
        var frequency = request.Frequency!.Trim().ToLowerInvariant();

        // "Off" removes the row rather than storing a disabled one, so the table never holds a
        // schedule nobody set.
        if (frequency == OffFrequency)
        {
            // Turning a schedule off needs no agent lookup or permission check, so a row can be
            // cleared even for a user who has left.
            await _repo.DeleteAsync(login, ct);
            await _audit.RecordAsync(HttpContext, "report-email.delete", login, null, ct);
            return Ok(new { schedule = View(null) });
        }

        var (agents, definitions, assignments) = await AgentsAsync(ct);
        // The lookup ignores case, and the row is saved under the user's stored login, not the
        // casing in the URL.
        if (!agents.TryGetValue(login, out var agent))
        {
            return NotFound(new { message = $"No agent '{login}'." });
        }
        // The Reports permission is checked only when a schedule is turned on; a later role change
        // leaves the row, and List then shows it as "no-reports-permission".
        if (!ReportEmailRecipients.CanReceive(agent, definitions, assignments))
        {
            return BadRequest(new
            {
                message = $"{agent.NickName} does not have the Reports permission (reports.view); give them a role with it first.",
            });
        }

        // Keep the hour and weekday the row already has when the request leaves them out, so a bare
        // frequency change does not silently reset the time someone else chose.
        var existing = await _repo.GetAsync(agent.LoginName, ct);
        var subscription = new ReportEmailSubscription
        {
            AgentUserId = agent.LoginName,
            Frequency = frequency,
            SendHour = request.SendHour ?? existing?.SendHour ?? 8,
            Weekday = request.Weekday ?? existing?.Weekday ?? 1,
            UpdatedBy = Me,
            UpdatedAt = DateTime.UtcNow,
        };
        await _repo.SaveAsync(subscription, ct);
        await _audit.RecordAsync(HttpContext, "report-email.update", subscription.AgentUserId,
            $"{subscription.Frequency} at {subscription.SendHour:00}:00" + (frequency == "weekly" ? $" on day {subscription.Weekday}" : ""), ct);

        return Ok(new
        {
            schedule = View(subscription),
            emailSet = ReportEmailRecipients.HasEmail(agent),
            timeZoneId = await ZoneOfAsync(subscription.AgentUserId, ct),
        });
    }

    private async Task<(Dictionary<string, SampleUser> agents, string? definitions, string? assignments)>
        AgentsAsync(CancellationToken ct)
    {
        // Logins differing only by case collapse into one entry, and the first user returned wins.
        var agents = (await _users.GetAllSampleUsersAsync(ct))
            .Where(u => !string.IsNullOrEmpty(u.LoginName))
            .GroupBy(u => u.LoginName!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Role settings are passed on as raw strings; a null from either is handed to CanReceive
        // as it is.
        var definitions = await _settings.LoadSettingAsync("Roles.Definitions", ct);
        var assignments = await _settings.LoadSettingAsync("Roles.Assignments", ct);
        return (agents, definitions, assignments);
    }

    /// <summary>
    /// One row's schedule. Hour and weekday are nullable so an omitted one falls back to what the row
    /// already has (then the default) instead of being overwritten.
    /// </summary>
    public sealed record SubscriptionRequest(string? Frequency, int? SendHour, int? Weekday);
}
