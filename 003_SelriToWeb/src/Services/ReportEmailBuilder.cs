/*
 * Collects one report window's team figures and renders them as a scheduled email. LoadAsync
 * queries sessions, inboxes, widget sites, labels, NPS surveys, first-response SLA, policy
 * breaches and, behind the feature gate, bot conversations, then packs them into a
 * ReportEmailFigures record. Compose turns that record into a subject, an inline-styled HTML body
 * and a CSV attachment. Both renderings take their headline rows from Headline, so the two always
 * list the same figures in the same order. Call LoadAsync first, because Compose and the other
 * helpers are static and only read the record.
 */
using System.Globalization;
using System.Net;
using System.Text;
using SelriTo.Core.AI.Knowledge;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>
/// Compose a scheduled report email: the figures (team totals, a channel and a site breakdown, the most-used labels), a self-contained HTML
/// summary and a CSV attachment of the same figures. Team figures only - never a visitor's name, email or message text is loaded.
/// </summary>
public sealed class ReportEmailBuilder
{
    /// <summary>How many of the most-used labels the email lists.</summary>
    public const int TopLabelCount = 5;

    /// <summary>
    /// Invariant culture keeps numbers and dates the same on any server locale, so 4.5 never
    /// renders as "4,5" and would not break a CSV column.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly IReportRepository _reports;
    private readonly IConversationRepository _conversations;
    private readonly ISessionRepository _sessions;
    private readonly SlaService _sla;
    /// <summary>
    /// These four dependencies are optional; when one is null its section is left empty or skipped,
    /// so the builder still works with only the first four.
    /// </summary>
    private readonly IChannelSurveyRepository? _surveys;
    private readonly IChannelRepository? _channels;
    private readonly IWidgetSiteRepository? _sites;
    /// <summary>The paid-feature gate: the bot section only appears for an instance that has the bot enabled (<see cref="PaidFeature.Bot"/>).</summary>
    private readonly IFeatureGate? _gate;

    public ReportEmailBuilder(IReportRepository reports, IConversationRepository conversations, ISessionRepository sessions, SlaService sla,
        IChannelSurveyRepository? surveys = null, IChannelRepository? channels = null, IWidgetSiteRepository? sites = null,
        IFeatureGate? gate = null)
    {
        _reports = reports;
        _conversations = conversations;
        _sessions = sessions;
        _sla = sla;
        _surveys = surveys;
        _channels = channels;
        _sites = sites;
        _gate = gate;
    }

    /// <summary>Load the figures for one report window (UTC), read back in <paramref name="timeZone"/>.</summary>
    public async Task<ReportEmailFigures> LoadAsync(SelriTo.Web.Util.ReportEmailSchedule.Period period, string timeZone, DateTime nowUtc,
        CancellationToken ct = default)
    {
        // Every query below uses the same 50000-row cap; a result that reaches it sets the
        // Truncated flag in the returned figures.
        var rows = await _reports.GetSessionsAsync(period.FromUtc, period.ToUtc, 50000, ct);

        var totals = Reports.Summarize("all", "All conversations", rows);
        // With no channel repository the grouping still runs, just against an empty inbox map.
        var inboxById = _channels is null
            ? new Dictionary<int, Inbox>()
            : (await _channels.GetInboxesAsync(ct)).ToDictionary(i => i.InboxId);
        var byChannel = Reports.GroupBy(rows, Reports.ChannelOf(inboxById), key => key);

        var siteNames = _sites is null
            ? new Dictionary<int, string>()
            : (await _sites.GetAllAsync(ct)).ToDictionary(s => s.SiteId, s => s.Name);
        // The site breakdown is empty when there is no site repository or no sites at all, so the
        // HTML skips that section.
        var bySite = siteNames.Count == 0 ? new List<Reports.GroupRow>() : Reports.BySite(rows, siteNames);

        var labelNames = (await _conversations.GetLabelsAsync(ct)).Select(l => l.Name);
        var topLabels = Reports.ByLabel(rows, labelNames).Take(TopLabelCount).ToList();

        var npsSurveys = _surveys is null
            ? []
            : await _surveys.GetAnsweredAsync("nps", period.FromUtc, period.ToUtc, 50000, ct);
        // Only answered surveys with a score are summarised, which is why the null-forgiving
        // Score! cannot throw here.
        var nps = ChannelSurveyRules.Summarise(npsSurveys.Where(s => s.Score is not null).Select(s => s.Score!.Value));

        // The evaluation may come back null, in which case the target and totals stay null and the
        // headline reads "not set".
        var firstResponse = await _sla.EvaluateRangeAsync(_sessions, period.FromUtc, period.ToUtc, 50000, nowUtc, ct);
        var breaches = await _reports.GetSlaBreachesAsync(period.FromUtc, period.ToUtc, 50000, ct);

        // The bot section only when the instance has the bot feature enabled.
        BotResolutionSummary? bot = null;
        // A missing gate counts as disabled, so the bot field stays null and Headline adds no bot
        // row.
        if (_gate?.IsEnabled(PaidFeature.Bot) ?? false)
        {
            // The fetch runs 24 hours past the window end, the same 24 handed to Compute below.
            var botConversations = await _reports.GetBotConversationsAsync(period.FromUtc, period.ToUtc.AddHours(24), 50000, ct);
            bot = BotResolution.Compute(botConversations, period.FromUtc, period.ToUtc, 24, nowUtc);
        }

        // Truncated is true if the session rows hit the cap or the SLA evaluation reported its own
        // truncation.
        return new ReportEmailFigures(period, timeZone, totals, nps,
            firstResponse?.TargetMinutes, firstResponse is { } fr ? SlaReport.FirstResponseTotals(fr.Statuses) : null,
            breaches.Count, bot, topLabels, byChannel, bySite, rows.Count >= 50000 || firstResponse?.Truncated == true);
    }

    /// <summary>A readable span ("59s", "12m 04s", "3h 20m", "2d 4h").</summary>
    public static string Duration(double? seconds)
    {
        // A missing duration shows as "-", matching the other formatters.
        if (seconds is not { } value) return "-";
        // Rounding to whole seconds first: 3725.6 becomes 3726 s, i.e. 1h 2m 6s, which prints "1h
        // 02m".
        var span = TimeSpan.FromSeconds(Math.Round(value));
        // Only the two largest units are shown; 90061 s is 1d 1h 1m 1s and prints "1d 1h".
        if (span.TotalDays >= 1) return $"{(int)span.TotalDays}d {span.Hours}h";
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours}h {span.Minutes:00}m";
        if (span.TotalMinutes >= 1) return $"{span.Minutes}m {span.Seconds:00}s";
        return $"{span.Seconds}s";
    }

    /// <summary>
    /// Takes a fraction, not a percentage: 0.8567 becomes 85.67, rounds to 85.7 and prints "85.7%";
    /// 0.5 prints "50%".
    /// </summary>
    private static string Rate(double? rate)
        => rate is not { } r ? "-" : (Math.Round(r * 100, 1)).ToString("0.#", Inv) + "%";

    /// <summary>
    /// Null prints "-"; the default format keeps up to two decimals, so 4.333 prints "4.33" and 4.0
    /// prints "4".
    /// </summary>
    private static string Num(double? v, string format = "0.##")
        => v?.ToString(format, Inv) ?? "-";

    /// <summary>The headline rows, in display order, as value/display pairs (also used for the CSV).</summary>
    public static IReadOnlyList<(string Name, string Display)> Headline(ReportEmailFigures f)
    {
        var t = f.Totals;
        // The order here is the order of both the HTML table and the CSV "Figure,Value" block.
        var rows = new List<(string, string)>
        {
            ("New conversations", t.Conversations.ToString(Inv)),
            ("Resolved", t.Resolved.ToString(Inv)),
            ("Still open", t.Open.ToString(Inv)),
            ("Pending", t.Pending.ToString(Inv)),
            ("Snoozed", t.Snoozed.ToString(Inv)),
            ("Avg first response", Duration(t.AvgFirstResponseSeconds)),
            ("Median first response", Duration(t.MedianFirstResponseSeconds)),
            ("Avg resolution time", Duration(t.AvgResolutionSeconds))
        };
        // Zero ratings print "-" instead of an empty average; one rating uses the singular
        // "rating".
        rows.Add(("CSAT (1-5)", t.CsatResponses == 0 ? "-" : $"{Num(t.CsatAverage)} ({t.CsatResponses} rating{(t.CsatResponses == 1 ? "" : "s")})"));
        rows.Add(("NPS", f.Nps.Responses == 0 ? "-" : $"{Num(f.Nps.Score, "0.#")} ({f.Nps.Responses} response{(f.Nps.Responses == 1 ? "" : "s")})"));
        // When a target is set, the breach count is shown against met plus breached, e.g. 3
        // breached and 47 met gives "3 of 50".
        rows.Add(f.FirstResponse is null
            ? ("First-response SLA", "not set")
            : ("First-response SLA breaches", $"{f.FirstResponse.Breached} of {f.FirstResponse.Met + f.FirstResponse.Breached} (target {f.FirstResponseTargetMinutes} min, {Num(f.FirstResponse.AttainmentPercent, "0.#")}% met)"));
        rows.Add(("SLA policy breaches", f.AdvancedSlaBreaches.ToString(Inv)));
        // Present only when LoadAsync computed bot figures; zero bot conversations print "-"
        // instead of a rate.
        if (f.Bot is { } bot) rows.Add(("AI bot resolution rate", bot.Conversations == 0 ? "-" : $"{Rate(bot.ResolutionRate)} of {bot.Conversations} bot conversation{(bot.Conversations == 1 ? "" : "s")}"));
        return rows;
    }

    /// <summary>Build the message (title, HTML body, CSV attachment) for a report window.</summary>
    public static ReportEmailMessage Compose(ReportEmailFigures f, string product = "SelriTo")
    {
        // Any frequency other than "weekly" is labelled daily, both in the subject and the file
        // name.
        var kind = f.Period.Frequency == "weekly" ? "weekly" : "daily";
        var subject = $"{product} {kind} report: {f.Period.Label}";
        // The attachment name is keyed on the period's first day, e.g.
        // "selrito-weekly-report-2024-03-04.csv" style.
        var fileName = $"selrito-{kind}-report-{f.Period.FirstDay.ToString("yyyy-MM-dd", Inv)}.csv";
        return new ReportEmailMessage(subject, Html(f, product, kind), fileName, Csv(f, kind));
    }

    /// <summary>
    /// Every piece of text written into the HTML goes through this, with null turned into an empty
    /// string first.
    /// </summary>
    private static string Enc(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    private static string Html(ReportEmailFigures f, string product, string kind)
    {
        var sb = new StringBuilder();
        // All styling is inline because the body must render on its own inside a mail client.
        sb.Append("<!doctype html><html><body style=\"font-family:-apple-system,Segoe UI,Roboto,sans-serif;color:#1a1a1a;\">");
        sb.Append("<h2 style=\"margin:0 0 4px;\">").Append(Enc(product + " " + kind + " report")).Append("</h2>");
        sb.Append("<p style=\"color:#555;margin:0 0 16px;\">").Append(Enc(f.Period.Label)).Append(" (").Append(Enc(f.TimeZone)).Append(")</p>");

        Table(sb, new[] { "Figure", "Value" }, Headline(f).Select(h => new[] { h.Name, h.Display }));

        // Empty breakdowns are left out of the HTML entirely rather than shown as header-only
        // tables.
        if (f.ByChannel.Count > 0) Group(sb, "By channel", "Channel", f.ByChannel);
        if (f.BySite.Count > 0) Group(sb, "By site", "Site", f.BySite);
        if (f.TopLabels.Count > 0) Group(sb, "Top labels", "Label", f.TopLabels);

        if (f.Truncated) sb.Append("<p style=\"color:#8a4b00;\">The period had more conversations than one report reads; figures cover the most recent ones.</p>");
        sb.Append("<p style=\"color:#555;font-size:12px;margin-top:18px;\">Team totals only &mdash; no visitor names, addresses or messages. ")
          .Append("The attached CSV has the same figures. Change or stop these emails on the Reports page.</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    private static void Group(StringBuilder sb, string title, string keyHeader, IEnumerable<Reports.GroupRow> rows)
    {
        sb.Append("<h3 style=\"margin:18px 0 6px;font-size:15px;\">").Append(Enc(title)).Append("</h3>");
        // A group with no CSAT responses shows "-" rather than an average of nothing.
        Table(sb, new[] { keyHeader, "Conversations", "Resolved", "Avg first response", "CSAT" },
            rows.Select(r => new[] { r.Name, r.Conversations.ToString(Inv), r.Resolved.ToString(Inv), Duration(r.AvgFirstResponseSeconds), r.CsatResponses == 0 ? "-" : Num(r.CsatAverage) }));
    }

    /// <summary>
    /// Both headers and cells are HTML-encoded, so label or site names cannot inject markup into
    /// the email.
    /// </summary>
    private static void Table(StringBuilder sb, string[] headers, IEnumerable<string[]> rows)
    {
        sb.Append("<table style=\"border-collapse:collapse;font-size:14px;min-width:320px;\"><tr style=\"text-align:left;border-bottom:2px solid #e5e7eb;\">");
        foreach (var h in headers) sb.Append("<th style=\"padding:4px 10px 4px 0;\">").Append(Enc(h)).Append("</th>");
        sb.Append("</tr>");
        foreach (var row in rows)
        {
            sb.Append("<tr style=\"border-bottom:1px solid #f0f0f0;\">");
            foreach (var cell in row) sb.Append("<td style=\"padding:4px 10px 4px 0;\">").Append(Enc(cell)).Append("</td>");
            sb.Append("</tr>");
        }
        sb.Append("</table>");
    }

    private static string Csv(ReportEmailFigures f, string kind)
    {
        var sb = new StringBuilder();
        // Lines end in CRLF; the report kind and the formatted dates contain no commas, so only
        // the time zone needs escaping.
        sb.Append("Report,From,To,Time zone\r\n")
          .Append(kind).Append(',').Append(f.Period.FirstDay.ToString("yyyy-MM-dd", Inv)).Append(',').Append(f.Period.LastDay.ToString("yyyy-MM-dd", Inv)).Append(',').Append(SelriTo.Web.Util.Csv.Escape(f.TimeZone)).Append("\r\n")
          .Append("\r\nFigure,Value\r\n");
        foreach (var (name, display) in Headline(f)) sb.Append(SelriTo.Web.Util.Csv.Escape(name)).Append(',').Append(SelriTo.Web.Util.Csv.Escape(display)).Append("\r\n");
        // Unlike the HTML, the CSV writes all three group blocks even when a breakdown is empty.
        sb.Append("\r\n").Append(Reports.GroupCsv("Channel", f.ByChannel));
        sb.Append("\r\n").Append(Reports.GroupCsv("Site", f.BySite));
        sb.Append("\r\n").Append(Reports.GroupCsv("Label", f.TopLabels));
        return sb.ToString();
    }
}
