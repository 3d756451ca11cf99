/*
 * Serves the reporting HTTP API. Every endpoint but the live one turns the from/to query into a
 * day window, loads rows capped at MaxRows, then groups or summarises them with the Reports,
 * SlaReport and BotResolution helpers. The result goes back as JSON with a meta block, or as a
 * UTF-8 CSV download when format is "csv". The grouping endpoints differ only in the key taken
 * from each session row and in how that key becomes a display name, with fallbacks for entries
 * that no longer exist. Live reads current counts and in-memory portal state instead of a window.
 */
using SelriTo.Core.AI;
using SelriTo.Core.AI.Knowledge;
using SelriTo.Core.Conversations;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Core.Portal;
using SelriTo.Core.Portal.LiveSupport;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text;
using Range = SelriTo.Web.Services.Reports.Range;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Every action inherits the reports.view policy. The bot-resolution action also carries a feature
/// requirement on top of it.
/// </summary>
[ApiController]
[Route("api/v1/reports")]
[Authorize(Policy = "perm:reports.view")]
public class ReportsController : ControllerBase
{
    // Per-report row ceiling. The response carries a truncated flag when a window reaches it.
    public const int MaxRows = 50_000;

    private readonly IReportRepository _reports;
    private readonly IConversationRepository _conversations;
    private readonly IDepartmentRepository _departments;
    private readonly IUserRepository _users;
    /// <summary>
    /// Optional, and null when no channel repository is registered. InboxesAsync then yields an
    /// empty map, so inbox names fall back to their placeholder labels.
    /// </summary>
    private readonly IChannelRepository? _channels;

    public ReportsController(IReportRepository reports, IConversationRepository conversations,
        IDepartmentRepository departments, IUserRepository users, IChannelRepository? channels = null)
    {
        _reports = reports;
        _conversations = conversations;
        _departments = departments;
        _users = users;
        _channels = channels;
    }

    /// <summary>
    /// Shared window loader for the grouping endpoints. On a parse error it returns a null range,
    /// no rows and a ready BadRequest carrying the message. Callers must return that error before
    /// relying on the range, which is why they then write range!. The UTC date is passed in as
    /// today, so relative windows are resolved against the UTC day and not the server's local day.
    /// </summary>
    private async Task<(Range? Range, IReadOnlyList<SelriTo.Core.Domain.ReportSessionRow> Rows, IActionResult? Error)> LoadAsync(string? from, string? to, CancellationToken ct)
    {
        var err = Reports.ParseRange(from, to, DateTime.UtcNow.Date, out var range);
        if (err != null) return (null, Array.Empty<SelriTo.Core.Domain.ReportSessionRow>(), BadRequest(new { error = err }));
        // The row cap is passed down to the repository. A window that fills the cap is reported
        // through Meta as truncated.
        var rows = await _reports.GetSessionsAsync(range!.FromUtc, range.ToUtc, MaxRows, ct);
        return (range, rows, null);
    }

    private async Task<Dictionary<int, SelriTo.Core.Domain.Inbox>> InboxesAsync(CancellationToken ct)
    {
        // Without a channel repository there are no inbox names. Rows are still grouped, and
        // inboxes show as deleted.
        if (_channels == null) return new Dictionary<int, SelriTo.Core.Domain.Inbox>();
        var inboxes = await _channels.GetInboxesAsync(ct);
        // Keyed by InboxId. ToDictionary throws if two inboxes share an id.
        return inboxes.ToDictionary(i => i.InboxId);
    }

    private static Func<SelriTo.Core.Domain.ReportSessionRow, string> ChannelOf(Dictionary<int, SelriTo.Core.Domain.Inbox> inboxes)
        => Reports.ChannelOf(inboxes);

    /// <summary>
    /// Prepends the UTF-8 byte order mark so spreadsheet programs detect the encoding of non-ASCII
    /// names. The file name shows the first day and the day before ToUtc, so a window whose ToUtc
    /// is midnight after its last day is named by that last day.
    /// </summary>
    private FileContentResult CsvFile(string name, Range range, string csv)
    {
        var data = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
        return File(data, "text/csv; charset=utf-8", $"selrito-{name}-{range.FromUtc:yyyy-MM-dd}-to-{range.ToUtc.AddDays(-1):yyyy-MM-dd}.csv");
    }

    /// <summary>
    /// Reaching the cap, not only passing it, sets truncated. With MaxRows at 50,000, a window
    /// returning 50,000 rows is flagged and one returning 49,999 is not, because the repository
    /// cannot report how many rows lay beyond the cap.
    /// </summary>
    private static object Meta(Range range, int rows)
        => new
        {
            from = range.FromUtc.ToString("yyyy-MM-dd"),
            to = range.ToUtc.AddDays(-1).ToString("yyyy-MM-dd"),
            truncated = rows >= MaxRows
        };

    /// <summary>
    /// Per-day volume, busiest-day peak and status/channel mix for a window.
    /// </summary>
    [HttpGet("conversations")]
    public async Task<IActionResult> Conversations(
        [FromQuery] string? from, [FromQuery] string? to, [FromQuery] string? format, CancellationToken ct)
    {
        var (range, rows, error) = await LoadAsync(from, to, ct);
        if (error != null) return error;
        var inboxes = await InboxesAsync(ct);
        var channelOf = ChannelOf(inboxes);
        // The per-day series is built from the already-capped rows, so a truncated window also
        // under-counts its later days.
        var daily = Reports.Daily(rows, range!, channelOf);
        // Ordering by an empty key for "web" puts web chat first and the rest alphabetically. For
        // example {sms, web, email} becomes web, email, sms. The same list fixes the CSV columns
        // and the byChannel keys.
        var channels = rows.Select(channelOf).Distinct().OrderBy(c => c == "web" ? "" : c).ToList();

        if (format == "csv")
            return CsvFile("conversations", range!, Reports.DailyCsv(daily, channels));

        // The totals row reuses the group summariser with a single pseudo-group that holds every
        // row.
        var all = Reports.Summarize("all", "All conversations", rows);
        return Ok(new
        {
            meta = Meta(range!, rows.Count),
            totals = all,
            channels,
            byStatus = ConversationState.Statuses.ToDictionary(s => s, s => rows.Count(r => Reports.StatusOf(r) == s)),
            byChannel = channels.ToDictionary(c => c, c => rows.Count(r => channelOf(r) == c)),
            sentiment = await SentimentAsync(range!, ct),
            daily
        });
    }

    /// <summary>
    /// Sentiment is counted from a stored conversation attribute over the same window, not from the
    /// capped session rows, so it is not subject to the truncation flag.
    /// </summary>
    private async Task<Dictionary<string, int>> SentimentAsync(Range range, CancellationToken ct)
    {
        var counts = await _reports.CountConversationAttributeAsync("ai_sentiment", range.FromUtc, range.ToUtc, ct);
        // Attribute values are matched to the known sentiment names case-insensitively and summed.
        // "Positive" and "positive" both land on the canonical name. Values outside the known list
        // are dropped, and every known sentiment appears, with 0 when absent.
        return SelriTo.Core.AI.AiTriage.Sentiments.ToDictionary(s => s, s => counts.Where(kv => string.Equals(kv.Key, s, StringComparison.OrdinalIgnoreCase)).Sum(kv => kv.Value));
    }

    /// <summary>
    /// Handle time, first-response time and CSAT for sessions carrying each label.
    /// </summary>
    [HttpGet("labels")]
    public async Task<IActionResult> Labels(
        [FromQuery] string? from, [FromQuery] string? to, [FromQuery] string? format, CancellationToken ct)
    {
        var (range, rows, error) = await LoadAsync(from, to, ct);
        if (error != null) return error;
        // Label *names* rather than ids: several sites can carry a same-named label, and a report
        // grouping by id would split one conceptual label into several rows.
        var labels = await _conversations.GetLabelsAsync(ct);
        var names = labels.Select(l => l.Name);
        // Every label name from the conversation repository is passed, including names repeated
        // across sites.
        var groups = Reports.ByLabel(rows, names);

        if (format == "csv")
            return CsvFile("labels", range!, Reports.GroupCsv("Label", groups));
        return Ok(new { meta = Meta(range!, rows.Count), labels = groups });
    }

    /// <summary>
    /// Conversations, assignment and resolution time per department.
    /// </summary>
    [HttpGet("departments")]
    public async Task<IActionResult> Departments(
        [FromQuery] string? from, [FromQuery] string? to, [FromQuery] string? format, CancellationToken ct)
    {
        var (range, rows, error) = await LoadAsync(from, to, ct);
        if (error != null) return error;
        var departments = await _departments.GetAllAsync(ct);
        // Keyed by the id's string form, to match the string group keys built just below.
        var names = departments.ToDictionary(d => d.DepartmentId.ToString(), d => d.DepartmentName);
        // Rows with a department id of 0 or less share the empty key, shown as "(no department)".
        // An id with no current department, such as 7, shows as "(deleted department 7)".
        var groups = Reports.GroupBy(rows, r => r.DepartmentId > 0 ? r.DepartmentId.ToString() : "",
            key => key.Length == 0 ? "(no department)" : names.TryGetValue(key, out var n) ? n : $"(deleted department {key})");

        if (format == "csv")
            return CsvFile("departments", range!, Reports.GroupCsv("Department", groups));
        return Ok(new { meta = Meta(range!, rows.Count), departments = groups });
    }

    /// <summary>
    /// The same metrics grouped by the team of each session's assigned agent.
    /// </summary>
    [HttpGet("teams")]
    public async Task<IActionResult> Teams(
        [FromQuery] string? from, [FromQuery] string? to, [FromQuery] string? format,
        [FromServices] ITeamRepository teams, CancellationToken ct)
    {
        var (range, rows, error) = await LoadAsync(from, to, ct);
        if (error != null) return error;
        var all = await teams.GetAllAsync(ct);
        // Team names are keyed by team id. ToDictionary throws if the team list repeats an id.
        var names = all.ToDictionary(t => t.Team.TeamId, t => t.Team.Name);
        var groups = Reports.ByTeam(rows, names);

        if (format == "csv")
            return CsvFile("teams", range!, Reports.GroupCsv("Team", groups));
        return Ok(new { meta = Meta(range!, rows.Count), teams = groups });
    }

    /// <summary>
    /// The same metrics grouped by the widget site a chat came from.
    /// </summary>
    [HttpGet("sites")]
    public async Task<IActionResult> Sites(
        [FromQuery] string? from, [FromQuery] string? to, [FromQuery] string? format,
        [FromServices] SelriTo.Core.Interfaces.IWidgetSiteRepository sites, CancellationToken ct)
    {
        var (range, rows, error) = await LoadAsync(from, to, ct);
        if (error != null) return error;
        var all = await sites.GetAllAsync(ct);
        // Site names are keyed by SiteId for the site grouping.
        var names = all.ToDictionary(s => s.SiteId, s => s.Name);
        var groups = Reports.BySite(rows, names);

        if (format == "csv")
            return CsvFile("sites", range!, Reports.GroupCsv("Site", groups));
        return Ok(new { meta = Meta(range!, rows.Count), sites = groups });
    }

    /// <summary>
    /// The same metrics grouped by the supervised channel inbox a chat arrived on. Web chat, which
    /// has no inbox, gets its own group.
    /// </summary>
    [HttpGet("inboxes")]
    public async Task<IActionResult> Inboxes(
        [FromQuery] string? from, [FromQuery] string? to, [FromQuery] string? format, CancellationToken ct)
    {
        var (range, rows, error) = await LoadAsync(from, to, ct);
        if (error != null) return error;
        var inboxes = await InboxesAsync(ct);
        // Rows without an inbox share the "web" key, shown as "Web chat". Other keys are parsed
        // back to an int and looked up, giving "Name (ChannelType)", or "(deleted inbox 12)" when
        // id 12 is not in the map.
        var groups = Reports.GroupBy(rows,
            r => r.InboxId?.ToString() ?? "web",
            key => key == "web" ? "Web chat"
                : int.TryParse(key, out var id) && inboxes.TryGetValue(id, out var ib)
                    ? $"{ib.Name} ({ib.ChannelType})" : $"(deleted inbox {key})");

        if (format == "csv")
            return CsvFile("inboxes", range!, Reports.GroupCsv("Inbox", groups));
        return Ok(new { meta = Meta(range!, rows.Count), inboxes = groups });
    }

    /// <summary>
    /// The same metrics grouped by each session's assigned agent, labelled with the agent's
    /// nickname where one is known.
    /// </summary>
    [HttpGet("agents")]
    public async Task<IActionResult> Agents(
        [FromQuery] string? from, [FromQuery] string? to, [FromQuery] string? format, CancellationToken ct)
    {
        var (range, rows, error) = await LoadAsync(from, to, ct);
        if (error != null) return error;
        var users = await _users.GetAllSampleUsersAsync(ct);
        // Login names are compared case-insensitively. When several users share a login name, the
        // first user's nickname is used.
        var names = users.Where(u => !string.IsNullOrEmpty(u.LoginName))
            .GroupBy(u => u.LoginName!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().NickName, StringComparer.OrdinalIgnoreCase);
        // The group key is the assignee when one is set, otherwise the session's agent user id.
        // When that is blank, the key is empty and shown as "(unassigned)". A known key shows as
        // "nickname (login)", and an unknown one as the raw key.
        var groups = Reports.GroupBy(rows,
            r => r.AssigneeId == null ? (string.IsNullOrWhiteSpace(r.AgentUserId) ? "" : r.AgentUserId) : r.AssigneeId!,
            key => key.Length == 0 ? "(unassigned)"
                : names.TryGetValue(key, out var n) ? $"{n} ({key})" : key);

        if (format == "csv")
            return CsvFile("agents", range!, Reports.GroupCsv("Agent", groups));

        return Ok(new { meta = Meta(range!, rows.Count), agents = groups });
    }

    /// <summary>
    /// A right-now snapshot of the help desk: how many conversations are in each state, how many
    /// customers are waiting, who is online, and how the open workload is spread across agents.
    ///
    /// Unlike the other reports this reads the *current* state, not a historical window. "Pending"
    /// and "snoozed" are reported separately.
    /// </summary>
    [HttpGet("live")]
    public async Task<IActionResult> Live([FromServices] ChatPortalService portal, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // The current UTC date sets where "resolved today" starts counting.
        var counts = await _reports.GetLiveCountsAsync(now.Date, ct);

        var users = await _users.GetAllSampleUsersAsync(ct);
        var names = users.Where(u => !string.IsNullOrEmpty(u.LoginName))
            .GroupBy(u => u.LoginName!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().NickName, StringComparer.OrdinalIgnoreCase);

        // Who is here right now: agents connected to the agent channel and not appearing offline.
        var waiting = 0;
        var activeSupports = 0;
        var online = new List<(string Id, string Nick, string Status)>();
        // Portal reads run in a fixed order: waiting, then active supports, then online agents. A
        // failure partway keeps the values already assigned, and the rest stay at 0 or empty.
        try
        {
            waiting = portal.GetWaitingCustomerCount();
            // A support session counts as active only while it has at least one connection.
            activeSupports = portal.Portal.GetAllPlaces().OfType<SupportSessionChannel>().Count(p => p.GetAllConnections().Length > 0);
            // Agents connected more than once are merged by unique id, ignoring case, and the
            // first connection's name and status are kept.
            online = portal.AgentChannel.GetAllUsers()
                .Where(u => u.IsAgent && !u.AppearOffline)
                .GroupBy(u => u.Identity.UniqueId!, StringComparer.OrdinalIgnoreCase)
                .Select(g => (g.Key, g.First().DisplayName, g.First().OnlineStatus))
                .ToList();
        }
        catch
        {
            // The portal state is an in-memory snapshot; the SQL counts are the part that matters.
        }

        // The time of the snapshot is returned as "at", so clients can tell how fresh it is.
        return Ok(new
        {
            at = now,
            open = counts.Open,
            pending = counts.Pending,
            snoozed = counts.Snoozed,
            unassigned = counts.Unassigned,
            awaitingReply = counts.AwaitingReply,
            resolvedToday = counts.ResolvedSince,
            waitingCustomers = waiting,
            activeSupports,
            byStatus = new Dictionary<string, int>
            {
                ["open"] = counts.Open,
                ["pending"] = counts.Pending,
                ["snoozed"] = counts.Snoozed,
                ["resolved_today"] = counts.ResolvedSince
            },
            online = online
                .Select(a => new { id = a.Id, name = string.IsNullOrWhiteSpace(a.Nick) ? (names.TryGetValue(a.Id, out var n) ? n : a.Id) : a.Nick, status = a.Status, open = counts.ByAssignee.TryGetValue(a.Id, out var c) ? c : 0 })
                .OrderBy(a => a.name, StringComparer.OrdinalIgnoreCase),
            // Conversations nobody owns are left out rather than reported under a fake agent id.
            byAssignee = counts.ByAssignee.Where(kv => kv.Key.Length > 0)
                .OrderByDescending(kv => kv.Value).Take(25)
                .Select(kv => new { id = kv.Key, name = names.TryGetValue(kv.Key, out var n) ? $"{n} ({kv.Key})" : kv.Key, open = kv.Value })
        });
    }

    /// <summary>
    /// First-response SLA results and SLA breaches, broken down by policy, agent and department.
    /// </summary>
    [HttpGet("sla")]
    public async Task<IActionResult> Sla(
        [FromQuery] string? from, [FromQuery] string? to, [FromQuery] string? format, [FromServices] ISessionRepository sessions,
        [FromServices] SlaService sla, [FromServices] IFeatureGate gate, CancellationToken ct)
    {
        // Parses the range directly instead of using LoadAsync, because this report loads SLA
        // evaluations and breaches rather than session rows.
        var err = Reports.ParseRange(from, to, DateTime.UtcNow.Date, out var range);
        if (err != null) return BadRequest(new { error = err });

        var users = await _users.GetAllSampleUsersAsync(ct);
        var agentNames = users.Where(u => !string.IsNullOrEmpty(u.LoginName))
            .GroupBy(u => u.LoginName!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().NickName, StringComparer.OrdinalIgnoreCase);
        var departments = (await _departments.GetAllAsync(ct)).ToDictionary(d => d.DepartmentId.ToString(), d => d.DepartmentName);
        string Agent(string key) => key.Length == 0 ? "(unassigned)"
            : agentNames.TryGetValue(key, out var n) ? $"{n} ({key})" : key;
        // "0" also counts as no department. The first-response fallback below yields "0" for
        // statuses without a session, and a breach with no department gives "0" when its id is
        // turned into a string.
        string Department(string key) => key.Length == 0 || key == "0" ? "(no department)"
            : departments.TryGetValue(key, out var n) ? n : $"(deleted department {key})";

        // A null result means no first-response target is configured. The first-response section
        // then carries only a hint, while breaches are still reported.
        var evaluation = await sla.EvaluateRangeAsync(sessions, range!.FromUtc, range.ToUtc, MaxRows, DateTime.UtcNow, ct);
        var truncated = false;

        object firstResponse;
        if (evaluation == null)
        {
            firstResponse = new { configured = false, note = "Set Sla.FirstResponseMinutes (Automation > SLA) to measure first responses." };
        }
        else
        {
            truncated = evaluation.Truncated;
            // Sessions are indexed by id so each SLA status can find its session's effective
            // assignee and department.
            var byId = evaluation.Sessions.ToDictionary(s => s.SessionId);
            firstResponse = new
            {
                configured = true,
                targetMinutes = evaluation.TargetMinutes,
                totals = SlaReport.FirstResponseTotals(evaluation.Statuses),
                byAgent = SlaReport.FirstResponseBy(evaluation.Statuses, st =>
                        byId.TryGetValue(st.SessionId, out var s) ? ConversationState.EffectiveAssignee(s) ?? "" : st.AgentUserId ?? "", Agent),
                byDepartment = SlaReport.FirstResponseBy(evaluation.Statuses,
                        st => byId.TryGetValue(st.SessionId, out var s) ? s.DepartmentId.ToString() : "0", Department)
            };
        }

        // Breaches are read over the same window and capped at MaxRows.
        var breaches = await _reports.GetSlaBreachesAsync(range.FromUtc, range.ToUtc, MaxRows, ct);
        var byPolicy = SlaReport.BreachesBy(breaches, b => b.PolicyName ?? "", k => k.Length == 0 ? "(no policy name)" : k);
        var byAgent = SlaReport.BreachesBy(breaches, b => b.AssigneeId ?? "", Agent);
        var byDepartment = SlaReport.BreachesBy(breaches, b => b.DepartmentId.ToString(), Department);

        if (format == "csv")
        {
            // One flat sheet holds all three breakdowns, with a Group column of policy, agent or
            // department. Key and Name pass through CsvCell, and the counts are written raw.
            // First-response results are not part of the CSV.
            var sb = new StringBuilder("Group,Key,Name,Breaches,FirstResponse,NextResponse,Resolution\r\n");
            foreach (var (group, rows) in new (string, List<SlaReport.BreachRow>)[] { ("policy", byPolicy), ("agent", byAgent), ("department", byDepartment) })
                foreach (var r in rows) sb.Append(group).Append(',').Append(CsvCell(r.Key)).Append(',').Append(CsvCell(r.Name)).Append(',')
                    .Append(r.Breaches).Append(',').Append(r.FirstResponse).Append(',').Append(r.NextResponse).Append(',').Append(r.Resolution).Append("\r\n");
            return CsvFile("sla", range, sb.ToString());
        }

        return Ok(new
        {
            meta = Meta(range, truncated ? MaxRows : 0),
            firstResponse,
            resolution = new
            {
                configured = gate.IsEnabled(PaidFeature.ReportingAdvanced),
                total = breaches.Count,
                byKind = SlaPolicies.Kinds.ToDictionary(k => k, k => breaches.Count(b => b.Kind == k)),
                byPolicy,
                byAgent,
                byDepartment,
                recentBreaches = breaches.Take(25).Select(b => new
                {
                    sessionId = b.SessionId, kind = b.Kind, dueAt = b.DueAt, detectedAt = b.DetectedAt,
                    policy = b.PolicyName, assignee = b.AssigneeId
                })
            }
        });
    }

    // Formula-injection chars get a leading apostrophe so Excel/Sheets treat the cell as text rather
    // than running it (=HYPERLINK(...), +-@... can do things when the CSV is opened in a spreadsheet).
    private static string CsvCell(string value)
        => "\"" + ((value.Length > 0 && value[0] is '=' or '+' or '-' or '@' ? "'" + value : value).Replace("\"", "\"\"")) + "\"";

    /// <summary>
    /// How the bot handled its own conversations: containment (settled without a human), handoff
    /// (with reasons), and average turns.
    /// </summary>
    [HttpGet("bot")]
    public async Task<IActionResult> Bot(
        [FromQuery] string? from, [FromQuery] string? to, [FromQuery] string? format, CancellationToken ct)
    {
        var err = Reports.ParseRange(from, to, DateTime.UtcNow.Date, out var range);
        if (err != null) return BadRequest(new { error = err });
        var rows = await _reports.GetBotConversationsAsync(range!.FromUtc, range.ToUtc, MaxRows, ct);
        // Reports.Bot receives the parsed range together with the capped rows.
        var summary = Reports.Bot(rows, range);

        if (format == "csv")
            return CsvFile("bot", range, Reports.BotCsv(summary));

        return Ok(new
        {
            meta = Meta(range, rows.Count),
            conversations = summary.Conversations,
            handledByBot = summary.HandledByBot,
            handedOff = summary.HandedOff,
            avgTurns = summary.AvgTurns,
            topHandoffReasons = summary.TopHandoffReasons.Select(r => new { reason = r.Item1, count = r.Item2 }),
            daily = summary.Daily.Select(d => new { date = d.Item1, conversations = d.Item2, handedOff = d.Item3 })
        });
    }

    /// <summary>
    /// Whether the bot resolved what was asked of it: confirmed, assumed, handed-off, reopened and
    /// pending conversations, bot CSAT kept apart from human CSAT, the most-used knowledge sources
    /// and the themes of questions the bot left unanswered.
    /// </summary>
    [HttpGet("bot-resolution")]
    [RequiresFeature(PaidFeature.BotResolutionReport)]
    public async Task<IActionResult> BotResolutionReport(
        [FromQuery] string? from, [FromQuery] string? to, [FromQuery] int? reopenHours,
        [FromQuery] string? format,
        [FromServices] IKnowledgeRepository knowledge, [FromServices] IAiCopilotRepository copilot, CancellationToken ct)
    {
        var err = Reports.ParseRange(from, to, DateTime.UtcNow.Date, out var range);
        if (err != null) return BadRequest(new { error = err });

        // How long after the window closes a confirmed chat can still come back and be re-judged.
        var hours = reopenHours ?? 24;
        // 336 hours is fourteen 24-hour days. Values outside 1 to 336 are rejected before any data
        // is loaded.
        if (hours is < 1 or > 336)
            return BadRequest(new { error = "reopenHours must be 1 to 336." });

        // The fetch runs past the window end by the reopen allowance. With 24 hours, conversations
        // up to ToUtc plus 24h are loaded so a later reopen is visible. Compute still receives the
        // real window bounds and the hours, and the current time.
        var rows = await _reports.GetBotConversationsAsync(range!.FromUtc, range.ToUtc.AddHours(hours), MaxRows, ct);
        var summary = BotResolution.Compute(rows, range.FromUtc, range.ToUtc, hours, DateTime.UtcNow);

        // Source names for the most-used sources. A source deleted since keeps the name the usage
        // record carries.
        var sources = await knowledge.ListSourcesAsync(ct);
        // Keys carry a "ks:" prefix so they match the usage keys of knowledge sources. Keys with
        // other prefixes never match and keep the usage title.
        var sourceNames = sources.ToDictionary(s => "ks:" + s.KnowledgeSourceId, s => s.Name);
        // Usage is requested for at most 20 sources over the window.
        var usage = await knowledge.GetSourceUsageAsync(range.FromUtc, range.ToUtc, 20, ct);
        var worst = usage.Select(u => (u.Key,
            Name: sourceNames.TryGetValue(u.Key, out var n) ? n : u.Title,
            u.Count)).ToList();

        // Unanswered questions, clustered into themes.
        var gaps = await copilot.GetContentGapsAsync(range.FromUtc, range.ToUtc, includeHandled: false, max: 5000, ct: ct);
        // The gaps are clustered and only the first 10 clusters are kept. The same list feeds both
        // the CSV and the JSON themes.
        var clusters = QuestionClusterer.Cluster(
            gaps.Select(g => new ClusterInput(g.AiContentGapId, g.Question, g.AskedAt)), 0.5, 5, 100)
            .Take(10).ToList();

        if (format == "csv")
            return CsvFile("bot-resolution", range, Reports.BotResolutionCsv(summary, worst, clusters.Select(c => (c.Label, c.Count))));

        return Ok(new
        {
            meta = Meta(range, rows.Count),
            reopenHours = hours,
            conversations = summary.Conversations,
            resolved = summary.Resolved,
            confirmed = summary.Confirmed,
            assumed = summary.Assumed,
            handedOff = summary.HandedOff,
            reopened = summary.Reopened,
            notHelped = summary.NotHelped,
            pending = summary.Pending,
            containmentRate = summary.ContainmentRate,
            resolutionRate = summary.ResolutionRate,
            helpful = new { yes = summary.HelpfulYes, no = summary.HelpfulNo },
            botCsat = summary.BotCsat,
            daily = summary.Daily.Select(d => new
            {
                date = d.Date, conversations = d.Conversations, resolved = d.Resolved,
                confirmed = d.Confirmed, handedOff = d.HandedOff, reopened = d.Reopened, pending = d.Pending
            }),
            worstSources = worst.Select(x => new { id = x.Key, kind = x.Key.StartsWith("ks:") ? "source" : x.Key.StartsWith("hc:") ? "help_center" : "file", name = x.Name, count = x.Count }),
            gapThemes = clusters.Select(c => new { label = c.Label, count = c.Count, examples = c.Examples.Take(3), lastAskedAt = c.LastAskedAt })
        });
    }
}
