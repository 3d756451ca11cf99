using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Portal.LiveSupport;
using SelriTo.Web.Channels;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

[ApiController]
[Route("api/v1/[controller]")]
[Authorize]
public class DashboardController : ControllerBase
{
    private const int MaxRecentSessionTop = 100;
    private const int MaxActionableSlaSessions = 25;
    /// <summary>
    /// Recent sessions accept one more day than the aggregate endpoints, whose limit is
    /// MaxAggregateDays.
    /// </summary>
    private const int MaxRecentSessionDays = 366;
    private const int MaxAggregateDays = 365;
    /// <summary>
    /// Every aggregate endpoint fetches at most this many sessions, so figures for busier windows
    /// are computed from a partial set.
    /// </summary>
    private const int MaxAggregateSessions = 5000;

    private readonly ISessionRepository _sessions;
    private readonly ChatPortalService _portalService;
    private readonly SlaService _sla;
    private readonly IChannelRepository? _channels;

    public DashboardController(ISessionRepository sessions, ChatPortalService portalService, SlaService sla,
        IChannelRepository? channels = null)
    {
        _sla = sla;
        _sessions = sessions;
        _portalService = portalService;
        _channels = channels;
    }

    /// <summary>Resolves a session's inbox (channel) from the persisted inboxes, defaulting
    /// sessions without an inbox to the "web" type. Fails soft: without the read model it returns
    /// an empty map and every inbox session falls back to deleted.</summary>
    private async Task<Func<SupportSession, (string type, string label)>> ChannelOfAsync(CancellationToken ct)
    {
        // Without a channel repository the map is empty, so every session that has an inbox
        // resolves to "deleted". ToDictionary throws if two inboxes share an InboxId.
        var inboxes = _channels == null
            ? new Dictionary<int, string>()
            : (await _channels.GetInboxesAsync(ct)).ToDictionary(i => i.InboxId, i => i.ChannelType);
        return s =>
        {
            // A session with no InboxId is reported as web chat, never as deleted.
            if (s.InboxId is not { } id)
                return ("web", "Web chat");
            // An InboxId that has no persisted inbox maps to "deleted". A type with no registered
            // label is labelled "Deleted inbox".
            var t = inboxes.TryGetValue(id, out var v) ? v : "deleted";
            return (t, ChannelTypes.Get(t)?.Label ?? "Deleted inbox");
        };
    }

    /// <summary>Live counters for the dashboard. Agent/queue metrics use the live engine;
    /// session metrics come from the database.</summary>
    [HttpGet("stats")]
    public async Task<IActionResult> GetStats(CancellationToken ct)
    {
        // These defaults are what gets returned if the live engine throws below.
        int onlineAgents = 0, activeSessions = 0, waitingVisitors = 0;
        try
        {
            var portal = _portalService.Portal;
            var agentChannel = _portalService.AgentChannel;
            onlineAgents = agentChannel?.GetAllUsers().Length ?? 0;

            // The waiting count is read only when the agent channel exists; otherwise it stays 0.
            waitingVisitors = agentChannel is not null ? _portalService.GetWaitingCustomerCount() : 0;

            // The SupportAgent place holds agents, not chats, so it is excluded. Only places with
            // at least one live connection count as active sessions.
            activeSessions = portal.GetAllPlaces()
                .Count(p => p.PlaceName != "SupportAgent" && p.GetAllConnections().Any());
        }
        catch
        {
            // engine not available yet — return zeros rather than 500
        }

        var todayUtc = DateTime.UtcNow.Date;
        // A scoped agent's counts cover only their own sessions, while the live engine counters
        // are always global.
        var scopedAgentId = GetScopedAgentId();

        // Total sessions today (UTC day window)
        var totalSessionsToday = await _sessions.CountAsync(todayUtc, todayUtc.AddDays(1), scopedAgentId, ct);

        // Aggregate-fetch window = last 30 days, capped at MaxAggregateSessions. On
        // very-high-volume deployments we'd rather fetch a sane upper bound than
        // hang the dashboard load waiting on one massive query. Counts/averages
        // here are derived from the fetched page; if a deployment exceeds the
        // cap, the dashboard becomes "approximate" for the rolling 30-day
        // window rather than timing out.
        const int dashboardSessionFetchCap = MaxAggregateSessions;

        // Today's sessions — used for the Today-scoped average first-response time.
        var todaySessions = await _sessions.SearchAsync(
            todayUtc, todayUtc.AddDays(1), scopedAgentId,
            null, null, null, null, null, null,
            dashboardSessionFetchCap, ct);

        // 30-day sessions — used for the rolling averages that power the QoS
        // numbers shown on the dashboard.
        var rollingDays = 30;
        // Counting back 30 days from today's midnight and ending at tomorrow's gives 31 calendar
        // days including today.
        var thirtyDayCutoff = todayUtc.AddDays(-rollingDays);
        var rollingSessions = await _sessions.SearchAsync(
            thirtyDayCutoff, todayUtc.AddDays(1), scopedAgentId,
            null, null, null, null, null, null,
            dashboardSessionFetchCap, ct);

        // CSAT uses the 30-day window while response time uses today only, so the two figures
        // cover different periods.
        var csatSessions = rollingSessions;
        // The pattern is > 0 excludes both null and zero ratings, so an unrated session never
        // pulls the mean down.
        var csat = csatSessions.Where(s => s.FeedbackRating is > 0).ToList();
        double avgRating = csat.Count > 0
            ? csat.Average(s => (double)s.FeedbackRating!.Value)
            : 0;

        // Replies stamped before BeginTime or an hour or more after it are dropped as outliers. A
        // reply 90 s after start counts, while one 2 h later is left out of the average.
        var responseSeconds = todaySessions.Where(s => s.FirstAgentReplyAt.HasValue)
            .Select(s => (s.FirstAgentReplyAt!.Value - s.BeginTime).TotalSeconds)
            .Where(secs => secs >= 0 && secs < 3600)
            .ToList();
        double avgResponseSeconds = responseSeconds.Count > 0
            ? responseSeconds.Average()
            : 0;

        return Ok(new
        {
            onlineAgents,
            activeSessions,
            waitingVisitors,
            totalSessionsToday,
            avgResponseSeconds = Math.Round(avgResponseSeconds, 1),
            avgRating = Math.Round(avgRating, 1)
        });
    }

    /// <summary>Per-agent performance over a rolling window (default 30 days): sessions,
    /// avg CSAT, avg first-response time and the most recent session activity.
    /// Computed from DB rows in-process — acceptable at typical volumes and keeps the
    /// SQLite/SQL-Server query surface small.</summary>
    [HttpGet("agent-performance")]
    [Authorize(Policy = "perm:reports.view")]
    public async Task<IActionResult> GetAgentPerformance([FromQuery] int days = 30, CancellationToken ct = default)
    {
        if (days is < 1 or > MaxAggregateDays)
        {
            return BadRequest(new { error = $"days must be between 1 and {MaxAggregateDays}." });
        }

        // This is a rolling window measured from the exact current instant, not aligned to
        // midnight like the day-based endpoints. Unlike most endpoints here, it is also not scoped
        // to the caller, since the policy already requires reports.view.
        var toUtc = DateTime.UtcNow;
        var fromUtc = toUtc.AddDays(-days);
        var rollingSessions = await _sessions.SearchAsync(fromUtc, toUtc, null, null, null, null, null, null, null, MaxAggregateSessions, ct);

        var rows = rollingSessions
            .Where(s => !string.IsNullOrWhiteSpace(s.AgentUserId))
            .GroupBy(s => s.AgentUserId!)
            .Select(g => new
            {
                agentUserId = g.Key,
                sessionCount = g.Count(),
                avgRating = Math.Round(g.Where(s => s.FeedbackRating > 0).Average(s => (double?)s.FeedbackRating!.Value) ?? 0, 1),
                avgFirstResponseSeconds = Math.Round(
                    g.Where(s => s.FirstAgentReplyAt.HasValue && (s.FirstAgentReplyAt.Value - s.BeginTime).TotalSeconds >= 0 && (s.FirstAgentReplyAt.Value - s.BeginTime).TotalSeconds < 3600)
                     .Select(s => (s.FirstAgentReplyAt!.Value - s.BeginTime).TotalSeconds)
                     .DefaultIfEmpty(0)
                     .Average(), 1),
                lastSessionAt = g.Max(s => s.ActiveTime)
            })
            // Rank by session count, so a new agent with 1 5-star doesn't beat a veteran with 50 4-stars.
            .OrderByDescending(x => x.sessionCount)
            .Take(20)
            .ToList();

        return Ok(new { days, items = rows });
    }

    /// <summary>Session counts grouped by day for the last N days (simple sparkline data)</summary>
    [HttpGet("timeseries")]
    public async Task<IActionResult> GetTimeSeries([FromQuery] int days = 30, CancellationToken ct = default)
    {
        if (days < 1 || days > MaxAggregateDays)
            return BadRequest(new { error = $"days must be between 1 and {MaxAggregateDays}." });

        // Bounded fetch — this runs on page load, and sparkline data never
        // needed the full session volume anyway. The cap is per the same
        // logic as the agent-performance endpoint.
        const int sparkCap = MaxAggregateSessions;
        // The window ends at tomorrow's UTC midnight so that sessions from today are included.
        // Subtracting days from it therefore covers today plus the previous days - 1 days.
        var toUtc = DateTime.UtcNow.Date.AddDays(1);
        var fromUtc = toUtc.AddDays(-days);

        var sessions = await _sessions.SearchAsync(fromUtc, toUtc, GetScopedAgentId(),
            null, null, null, null, null, null, sparkCap, ct);

        // Group by day
        var byDay = sessions
            .GroupBy(s => s.BeginTime.Date)
            .ToDictionary(g => g.Key, g => g.Count());

        // Fill all days in range (including days with 0 sessions)
        var series = new List<object>();
        // Both bounds fall on UTC midnight, so each step hits a key produced by BeginTime.Date.
        // With days = 7, the range runs from six days ago to today, giving seven labels, and days
        // with no sessions get count 0.
        for (var d = fromUtc; d < toUtc; d = d.AddDays(1))
        {
            byDay.TryGetValue(d, out int count);
            series.Add(new { label = d.ToString("yyyy-MM-dd"), count });
        }

        return Ok(new { days, series });
    }

    /// <summary>
    /// CSAT (customer-satisfaction rating) summary. Mirrors what Intercom's
    /// "Conversation ratings" report surfaces: mean rating, distribution table,
    /// a per-channel breakdown, plus the most recent comments
    /// so leads can see WHY the customer voted the way they did without opening
    /// each session.
    ///
    /// All values are derived from the same supportSessions.FeedbackRating column
    /// the widget writes to — no extra persistence; works the moment a customer
    /// clicks a star.
    /// </summary>
    [HttpGet("csat")]
    public async Task<IActionResult> GetCsat([FromQuery] int days = 30, CancellationToken ct = default)
    {
        if (days < 1 || days > MaxAggregateDays)
            return BadRequest(new { error = $"days must be between 1 and {MaxAggregateDays}." });

        // This uses the same day-aligned window as timeseries, so the CSAT figures and the
        // sparkline cover identical dates.
        var toUtc = DateTime.UtcNow.Date.AddDays(1);
        var fromUtc = toUtc.AddDays(-days);
        var sessions = await _sessions.SearchAsync(fromUtc, toUtc, GetScopedAgentId(),
            null, null, null, null, null, null, MaxAggregateSessions, ct);

        // Only ratings from 1 to 5 are counted, which also keeps the distribution index below in
        // range.
        var rated = sessions.Where(s => s.FeedbackRating is >= 1 and <= 5).ToList();

        // Distribution by star count (1..5). Always emit all five buckets so the
        // chart axis stays stable even on slices where one rating has 0 hits.
        var distribution = new int[5];
        // Ratings are 1-based and buckets are 0-based, so a 5-star rating lands in
        // distribution[4].
        foreach (var s in rated) distribution[s.FeedbackRating!.Value - 1]++;

        var avg = rated.Count > 0
            ? Math.Round(rated.Average(s => (double)s.FeedbackRating!.Value), 2)
            : 0;

        // 10 most recent comments — useful triage signal for "what is going wrong
        // this month" without exporting and skimming a CSV.
        var recentComments = rated
            .Where(s => !string.IsNullOrWhiteSpace(s.FeedbackMessage))
            .OrderByDescending(s => s.ActiveTime)
            .Take(10)
            .Select(s => new
            {
                sessionId = s.SessionId,
                rating = s.FeedbackRating,
                comment = s.FeedbackMessage,
                agentUserId = s.AgentUserId,
                at = s.ActiveTime
            })
            .ToList();

        // Per-channel CSAT table. Channel is resolved the same way the rest of
        // the surface does it (persisted inboxes). Sorted desc by rated-session
        // count so the highest-volume channel is at the top of the table.
        var channelOf = await ChannelOfAsync(ct);
        var perAgentCsat = rated
            .GroupBy(s => channelOf(s))
            .Select(g => new
            {
                channel = g.Key.type,
                label = g.Key.label,
                count = g.Count(),
                avgRating = Math.Round(g.Average(s => (double)s.FeedbackRating!.Value), 2)
            })
            .OrderByDescending(c => c.count)
            .ToList();

        return Ok(new
        {
            days,
            totalRated = rated.Count,
            avgRating = avg,
            perChannel = perAgentCsat,
            distribution = new
            {
                oneStar = distribution[0],
                twoStar = distribution[1],
                threeStar = distribution[2],
                fourStar = distribution[3],
                fiveStar = distribution[4]
            },
            recentComments
        });
    }

    /// <summary>
    /// Full CSAT response list for the audit/triage view — every rated session in
    /// the window with its rating, comment, the agent who handled it, whether
    /// anyone has reviewed it (and the note), plus the visitor for direct outreach.
    /// Optional rating (1..5), reviewed flag and channel filters.
    /// </summary>
    [HttpGet("csat/responses")]
    public async Task<IActionResult> GetCsatResponses(
        [FromQuery] int days = 30,
        [FromQuery] int? rating = null,
        [FromQuery] bool? reviewed = null,
        [FromQuery] string? channel = null,
        CancellationToken ct = default)
    {
        if (days < 1 || days > MaxAggregateDays)
            return BadRequest(new { error = $"days must be between 1 and {MaxAggregateDays}." });
        if (rating is not null && rating is < 1 or > 5)
            return BadRequest(new { error = "rating must be between 1 and 5." });

        var toUtc = DateTime.UtcNow.Date.AddDays(1);
        var fromUtc = toUtc.AddDays(-days);
        var sessions = await _sessions.SearchAsync(fromUtc, toUtc, GetScopedAgentId(),
            null, null, null, null, null, null, MaxAggregateSessions, ct);

        var channelOf = await ChannelOfAsync(ct);

        var items = sessions
            .Where(s => s.FeedbackRating is >= 1 and <= 5)
            .Where(s => rating is null || s.FeedbackRating == rating)
            .Where(s => reviewed is null || reviewed == !string.IsNullOrWhiteSpace(s.CsatReviewNote))
            .Where(s => channel is null || channelOf(s).type == channel)
            .OrderByDescending(s => s.ActiveTime)
            .Take(500) // bounded: this is a triage view, not a data export
            .Select(s => new
            {
                sessionId = s.SessionId,
                channel = channelOf(s).type,
                channelLabel = channelOf(s).label,
                rating = s.FeedbackRating,
                comment = s.FeedbackMessage,
                agentUserId = s.AgentUserId,
                visitor = s.DisplayName,
                at = s.ActiveTime,
                reviewNote = s.CsatReviewNote,
                reviewedBy = s.CsatReviewedBy,
                reviewedAt = s.CsatReviewedAt
            })
            .ToList();

        return Ok(new { days, total = items.Count, items });
    }

    /// <summary>Session starts bucketed by weekday (0 = Sunday) and hour of day (UTC)
    /// over the last N days, plus the busiest cell's count for scaling the chart.</summary>
    [HttpGet("heatmap")]
    public async Task<IActionResult> GetHeatmap([FromQuery] int days = 30, CancellationToken ct = default)
    {
        if (days < 1 || days > MaxAggregateDays)
            return BadRequest(new { error = $"days must be between 1 and {MaxAggregateDays}." });

        // This rolling window is also measured from the current instant. Buckets use BeginTime's
        // own DayOfWeek and Hour, which the summary treats as UTC.
        var toUtc = DateTime.UtcNow;
        var fromUtc = toUtc.AddDays(-days);
        var sessions = await _sessions.SearchAsync(fromUtc, toUtc, GetScopedAgentId(),
            null, null, null, null, null, null, MaxAggregateSessions, ct);

        var grid = new int[7, 24];
        // DayOfWeek casts to 0 for Sunday through 6 for Saturday, matching the first grid index.
        foreach (var s in sessions)
            grid[(int)s.BeginTime.DayOfWeek, s.BeginTime.Hour]++;

        var cells = new List<object>(7 * 24);
        // Starting at 0 means an empty window reports max = 0, with every cell present at count 0.
        var max = 0;
        for (var day = 0; day < 7; day++)
        {
            for (var hour = 0; hour < 24; hour++)
            {
                var count = grid[day, hour];
                if (count > max) max = count;
                cells.Add(new { day, hour, count });
            }
        }

        return Ok(new { days, max, cells });
    }

    /// <summary>Last N sessions (overview dashboard table)</summary>
    [HttpGet("recent-sessions")]
    [Authorize(Policy = "perm:reports.view")]
    public async Task<IActionResult> GetRecentSessions([FromQuery] int top = 20, [FromQuery] int days = 365, CancellationToken ct = default)
    {
        if (top is < 1 or > MaxRecentSessionTop)
            return BadRequest(new { error = $"top must be between 1 and {MaxRecentSessionTop}." });

        if (days is < 1 or > MaxRecentSessionDays)
            return BadRequest(new { error = $"days must be between 1 and {MaxRecentSessionDays}." });

        var fromUtc = DateTime.UtcNow.Date.AddDays(-days);
        var sessions = await _sessions.SearchAsync(
            fromUtc, DateTime.UtcNow.Date.AddDays(1), null,
            null, null, null, null, null, null,
            MaxRecentSessionTop, ct);

        // The fetch is already limited to MaxRecentSessionTop rows, and top can never exceed that,
        // so Take(top) always has enough rows to choose from.
        return Ok(sessions.Take(top).Select(s => new
        {
            sessionId = s.SessionId,
            visitor = s.DisplayName,
            email = s.Email,
            agentId = s.AgentUserId,
            departmentId = s.DepartmentId,
            when = s.BeginTime,
            ip = s.IPAddress,
            culture = s.Culture,
            rating = s.FeedbackRating,
            tags = s.Tags
        }));
    }

    [HttpGet("sla")]
    public async Task<IActionResult> GetSla([FromQuery] int days = 30, CancellationToken ct = default)
    {
        if (days is < 1 or > MaxAggregateDays)
            return BadRequest(new { error = $"days must be between 1 and {MaxAggregateDays}." });

        // A null target means SLA tracking is off, and the response explains how to turn it on
        // instead of reporting empty figures.
        var target = await _sla.GetTargetMinutesAsync(ct);
        if (target is null)
            return Ok(new { enabled = false, reason = "Set Sla.FirstResponseMinutes to the number of minutes allowed for a first reply to enable SLA tracking." });

        var toUtc = DateTime.UtcNow.Date.AddDays(1);
        var fromUtc = toUtc.AddDays(-days);
        var sessions = await _sessions.SearchAsync(fromUtc, toUtc, GetScopedAgentId(),
            null, null, null, null, null, null, MaxAggregateSessions, ct);

        var schedule = await _sla.GetScheduleAsync(ct);
        var resolver = await _sla.GetScheduleResolverAsync(ct);
        // The current time is passed in so sessions still awaiting a first reply can be classed as
        // at risk or breached against their deadline.
        var statuses = SlaService.Evaluate(sessions, resolver, target.Value, DateTime.UtcNow);
        // Only up to MaxActionableSlaSessions sessions are listed as actionable, while the counts
        // cover the whole fetched set.
        var summary = SlaService.Summarize(statuses, MaxActionableSlaSessions);

        return Ok(new
        {
            enabled = true,
            targetMinutes = target.Value,
            businessHoursBound = !schedule.IsAlwaysOpen,
            days,
            met = summary.Met,
            breached = summary.Breached,
            atRisk = summary.AtRisk,
            onTrack = summary.OnTrack,
            attainmentPercent = summary.AttainmentPercent,
            actionable = summary.Actionable.Select(a => new
            {
                sessionId = a.SessionId,
                visitor = a.DisplayName,
                agentUserId = a.AgentUserId,
                startedAt = a.BeginTimeUtc,
                deadlineAt = a.DeadlineUtc,
                state = a.State.ToString(),
                remainingBusinessMinutes = a.RemainingBusinessMinutes,
            }),
        });
    }

    private string? GetScopedAgentId()
    {
        // Returning null means the caller holds reports.view and sees every agent's sessions. Any
        // other caller is scoped to the NameIdentifier claim, so the session queries only return
        // their own sessions.
        return Permissions.Can(User, "reports.view") ? null : User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
    }
}
