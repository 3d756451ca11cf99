using System.Globalization;
using System.Text;
using SelriTo.Core.AI.Knowledge;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>
/// Phase 10 Slice D — pure analysis behind /reports. No database work: the controller pulls the window of
/// conversations with one query and everything below just groups and averages it. Keeping it out of
/// MySQL makes the numbers trivially testable and the same rows to slice any way the manager wants
/// (agent × channel × team × label × site).
/// </summary>
public static class Reports
{
    /// <summary>A report window: FromUtc (inclusive) … ToUtc (first not-wanted instant). The daily trend walks from→to, the headline numbers cover all of it.</summary>
    public sealed record Range(DateTime FromUtc, DateTime ToUtc)
    {
        /// <summary>Days the window spans.</summary>
        public int Days => (int)(ToUtc - FromUtc).TotalDays;
    }

    /// <summary>One bucket of a breakdown: the counts per status + the average/median first-response + the average resolution + the CSAT average + count.</summary>
    public sealed record GroupRow(
        string Key, string Name, int Conversations, int Open, int Pending, int Snoozed, int Resolved,
        double? AvgFirstResponseSeconds, double? MedianFirstResponseSeconds, double? AvgResolutionSeconds,
        double? CsatAverage, int CsatResponses);

    /// <summary>One day of the trend: the conversations + counts by status + counts by channel.</summary>
    public sealed record DayPoint(string Date, int Total, IReadOnlyDictionary<string, int> ByStatus, IReadOnlyDictionary<string, int> ByChannel);

    /// <summary>What the bot did across the window: the conversations + how many it kept + how many it handed off + the average turns, the top handoff reasons and the daily split.</summary>
    public sealed record BotSummary(int Conversations, int HandledByBot, int HandedOff, double? AvgTurns,
        IReadOnlyList<(string Reason, int Count)> TopHandoffReasons, IReadOnlyList<(string Date, int Bot, int HandedOff)> Daily);

    /// <summary>
    /// Counted with both ends included, so a leap year fits.
    /// </summary>
    public const int MaxDays = 366;

    /// <summary>The channel a conversation with no inbox counts under.</summary>
    public const string WebChannel = "web";

    /// <summary>A first reply later than this after the session began is not counted as a response time.</summary>
    public static readonly TimeSpan MaxCountedWait = TimeSpan.FromDays(7);

    /// <summary>Parses the report window; returns an error message, or null with <paramref name="range"/> set.</summary>
    public static string? ParseRange(string? from, string? to, DateTime todayUtc, out Range range)
    {
        // The default window is thirty whole days ending with today: today minus 29 up to, but not
        // including, the midnight after today.
        range = new Range(todayUtc.AddDays(-29), todayUtc.AddDays(1));
        var f = range.FromUtc;
        var t = todayUtc;
        // With AssumeUniversal and AdjustToUniversal together, a parsed date comes back as UTC
        // midnight with Kind Utc, so no server time zone shifts it.
        if (!string.IsNullOrWhiteSpace(from) && !DateTime.TryParseExact(from.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out f))
            return "from must be a date (yyyy-MM-dd).";
        if (!string.IsNullOrWhiteSpace(to) && !DateTime.TryParseExact(to.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t))
            return "to must be a date (yyyy-MM-dd).";
        // A from equal to to is allowed and gives a one-day window.
        if (t < f) return "to must not be before from.";
        // Both ends count, so from and to 365 days apart makes 366 days and passes, while 366 days
        // apart is refused.
        if ((t - f).TotalDays + 1 > MaxDays) return $"A report covers at most {MaxDays} days.";
        // .Date drops any time of day carried by todayUtc. The end becomes the midnight after to,
        // which makes Days equal the inclusive day count.
        range = new Range(DateTime.SpecifyKind(f.Date, DateTimeKind.Utc), DateTime.SpecifyKind(t.Date.AddDays(1), DateTimeKind.Utc));
        return null;
    }

    /// <summary>Counts by inbox channel: the type of the connector that started the chat, or "web" for a chat with no inbox. A conversation whose inbox was deleted is reported under "deleted" — it must not vanish from a total.</summary>
    public static Func<ReportSessionRow, string> ChannelOf(IReadOnlyDictionary<int, Inbox> inboxes) => r =>
        r.InboxId is { } id && inboxes.TryGetValue(id, out var inbox) ? inbox.ChannelType : r.InboxId is null ? WebChannel : "deleted";

    /// <summary>
    /// A status that NormalizeStatus maps to null is counted as resolved.
    /// </summary>
    public static string StatusOf(ReportSessionRow r) => ConversationState.NormalizeStatus(r.Status) ?? "resolved";

    /// <summary>How long a session waited for someone to answer it, in seconds — only once a human has replied. A reply
    /// landing BEFORE the session it answers is clock skew or a backfill, not negative latency, so it is dropped,
    /// and so is a wait longer than <see cref="MaxCountedWait"/>.</summary>
    public static double? FirstResponseSeconds(ReportSessionRow r)
    {
        if (r.FirstAgentReplyAt is not { } firstReply) return null;
        // This is a TimeSpan despite its name; TotalSeconds is taken only on return.
        var seconds = firstReply - r.BeginTime;
        // A wait of exactly seven days is still counted.
        return seconds < TimeSpan.Zero || seconds > MaxCountedWait ? null : seconds.TotalSeconds;
    }

    /// <summary>How long it took to resolve it, end to end.</summary>
    public static double? ResolutionSeconds(ReportSessionRow r)
    {
        // Only once someone has actually resolved it — an open one's ResolvedAt is null, and a snoozed/pending one is in flight.
        if (StatusOf(r) != "resolved" || r.ResolvedAt is not { } resolved) return null;
        // Unlike the first response, resolution time has no upper cap.
        var seconds = resolved - r.BeginTime;
        return seconds < TimeSpan.Zero ? null : seconds.TotalSeconds;
    }

    /// <summary>Per-bucket (agent / inbox / team / site / label) aggregate: counts per status + the avg/median first-response time + the avg resolution time + the CSAT average.</summary>
    public static GroupRow Summarize(string key, string name, IReadOnlyCollection<ReportSessionRow> rows)
    {
        // A status outside open, pending, snoozed and resolved still counts in Conversations but
        // lands in none of the status columns.
        var statuses = rows.GroupBy(StatusOf).ToDictionary(g => g.Key, g => g.Count());
        int CountOf(string st) => statuses.TryGetValue(st, out var n) ? n : 0;
        // Sorted here because Median reads its middle entries by index.
        var responses = rows.Select(FirstResponseSeconds).Where(x => x is not null).Select(x => x!.Value).OrderBy(x => x).ToList();
        var resolutions = rows.Select(ResolutionSeconds).Where(x => x is not null).Select(x => x!.Value).ToList();
        // Null or out-of-range ratings are ignored, and CsatResponses counts only the ratings
        // kept.
        var ratings = rows.Where(r => r.FeedbackRating is >= 1 and <= 5).Select(r => (double)r.FeedbackRating!.Value).ToList();
        return new GroupRow(key, name, rows.Count, CountOf("open"), CountOf("pending"),
            CountOf("snoozed"), CountOf("resolved"),
            responses.Count == 0 ? null : Math.Round(responses.Average(), 1),
            responses.Count == 0 ? null : Math.Round(Median(responses), 1),
            resolutions.Count == 0 ? null : Math.Round(resolutions.Average(), 1),
            ratings.Count == 0 ? null : Math.Round(ratings.Average(), 2), ratings.Count);
    }

    /// <summary>
    /// Every caller checks Count == 0 first. For example, [10, 20, 30] gives 20 and [10, 20, 30,
    /// 40] gives 25.
    /// </summary>
    private static double Median(IReadOnlyList<double> sorted)
    {
        // A list of count-zero is the caller's fault — no row to take the middle of — so the median is never reached.
        return sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
    }

    /// <summary>One line per day in the window — empty spell included, so a chart has no gaps.</summary>
    /// <param name="channelOf">the channel a conversation counts under — <see cref="ChannelOf"/> over the inboxes it could have come from.</param>
    public static List<DayPoint> Daily(IReadOnlyCollection<ReportSessionRow> rows, Range range, Func<ReportSessionRow, string> channelOf)
    {
        // Rows that begin outside the window fall on no day of the loop and appear in no point.
        var byDay = rows.GroupBy(r => r.BeginTime.Date).ToDictionary(g => g.Key, g => (IReadOnlyCollection<ReportSessionRow>)g.ToList());
        var points = new List<DayPoint>();
        // The end is exclusive, so a 30-day range gives exactly 30 points.
        for (var day = range.FromUtc.Date; day < range.ToUtc.Date; day = day.AddDays(1))
        {
            var bucket = byDay.TryGetValue(day, out var found) ? found : Array.Empty<ReportSessionRow>();
            // Every status appears as a key even at zero, but a channel appears only on days it
            // had conversations, so readers must default missing channels to 0.
            points.Add(new DayPoint(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), bucket.Count,
                ConversationState.Statuses.ToDictionary(s => s, s => bucket.Count(r => StatusOf(r) == s)),
                bucket.GroupBy(channelOf).ToDictionary(g => g.Key, g => g.Count())));
        }
        return points;
    }

    /// <summary>One line per label — a conversation can carry several.</summary>
    /// <param name="knownLabels">the closed tag vocabulary (the labels table). A session that carries a tag no longer in it is almost always a
    /// typo — and "typo" is the whole reason tags are a vocabulary rather than free text — so those are left out rather than shown as a roll-up.</param>
    public static List<GroupRow> ByLabel(IReadOnlyCollection<ReportSessionRow> rows, IEnumerable<string> knownLabels)
    {
        // Matching ignores case. The line takes the spelling from the first session carrying the
        // label, not from the vocabulary.
        var known = new HashSet<string>(knownLabels, StringComparer.OrdinalIgnoreCase);
        var byLabel = new Dictionary<string, List<ReportSessionRow>>(StringComparer.OrdinalIgnoreCase);
        // Distinct stops a session tagged twice from counting twice in one label. Across labels, a
        // session still counts once per label, so the lines can add up to more than the total.
        foreach (var r in rows)
            foreach (var label in SessionTags.Split(r.Tags).Distinct(StringComparer.OrdinalIgnoreCase))
                if (known.Contains(label))
                {
                    if (!byLabel.TryGetValue(label, out var list)) byLabel[label] = list = [];
                    list.Add(r);
                }
        return byLabel.Select(g => Summarize(g.Key, g.Key, g.Value)).OrderByDescending(g => g.Conversations).ThenBy(g => g.Name).ToList();
    }

    /// <summary>One line per team. A conversation with no team is its own "(no team)" line rather than being left out of the total — and a team the
    /// conversation was routed to and that has since been DELETED is shown as "(deleted team)", never as "(no team)": those are two different facts and a
    /// report that hides the difference understates both.</summary>
    public static List<GroupRow> ByTeam(IReadOnlyCollection<ReportSessionRow> rows, IReadOnlyDictionary<int, string> teams) =>
        GroupBy(rows, r => r.TeamId?.ToString() ?? "", key => key.Length == 0 ? "(no team)" : int.TryParse(key, out var id) && teams.TryGetValue(id, out var name) ? name : $"(deleted team {key})");

    /// <summary>One line per site — same shape as <see cref="ByTeam"/> over repository sites.</summary>
    public static List<GroupRow> BySite(IReadOnlyCollection<ReportSessionRow> rows, IReadOnlyDictionary<int, string> sites) =>
        GroupBy(rows, r => r.SiteId?.ToString() ?? "", key => key.Length == 0 ? "(no site)" : int.TryParse(key, out var id) && sites.TryGetValue(id, out var name) ? name : $"(deleted site {key})");

    /// <summary>One line per key (by-team / by-site).</summary>
    public static List<GroupRow> GroupBy(IReadOnlyCollection<ReportSessionRow> rows, Func<ReportSessionRow, string> key, Func<string, string> name) =>
        rows.GroupBy(r => key(r) ?? "").Select(g => Summarize(g.Key, name(g.Key), g.ToList())).OrderByDescending(g => g.Conversations).ThenBy(g => g.Name).ToList();

    /// <summary>What the bot did across the window: the conversations the bot touched, how many it kept without a handoff, the average turns,
    /// the ten most common handoff reasons and a line per day.</summary>
    public static BotSummary Bot(IReadOnlyCollection<BotConversation> rows, Range range)
    {
        // HandledByBot is whatever was not handed off: total minus this.
        var handedOff = rows.Count(b => b.HandedOffAt is not null);
        var daily = new List<(string Date, int Bot, int HandedOff)>();
        // The totals count every row passed in, while the daily split covers only days inside the
        // range.
        var byDay = rows.GroupBy(b => b.StartedAt.Date).ToDictionary(g => g.Key, g => (IReadOnlyCollection<BotConversation>)g.ToList());
        for (var day = range.FromUtc.Date; day < range.ToUtc.Date; day = day.AddDays(1))
        {
            var bucket = byDay.TryGetValue(day, out var found) ? found : Array.Empty<BotConversation>();
            daily.Add((day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                bucket.Count(b => b.HandedOffAt is null), bucket.Count(b => b.HandedOffAt is not null)));
        }
        // Reasons are grouped by exact text, so differing case gives separate lines.
        // OrderByDescending is stable, so equal counts keep the order in which each reason was
        // first met.
        return new BotSummary(rows.Count, rows.Count - handedOff, handedOff,
            rows.Count == 0 ? null : Math.Round(rows.Average(b => (double)b.Turns), 1),
            rows.Where(b => b.HandedOffAt is not null)
                .GroupBy(b => string.IsNullOrWhiteSpace(b.HandoffReason) ? "(no reason given)" : b.HandoffReason)
                .Select(g => (Reason: g.Key, Count: g.Count())).OrderByDescending(x => x.Count).Take(10).ToList(),
            daily);
    }

    /// <summary>
    /// Up to two decimals with an invariant decimal point, and null becomes an empty cell. For
    /// example, 12.5 gives "12.5" and 3.0 gives "3".
    /// </summary>
    private static string Num(double? v) => v?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";

    /// <summary>CSV of a breakdown, one line per bucket.</summary>
    public static string GroupCsv(string keyHeader, IEnumerable<GroupRow> rows)
    {
        var sb = new StringBuilder();
        // Only the caller's header text is escaped; the rest are fixed. Lines end in CRLF, as RFC
        // 4180 CSV expects.
        sb.Append(Csv.Escape(keyHeader)).Append(",Conversations,Open,Pending,Snoozed,Resolved,Avg first response (s),Median first response (s),Avg resolution (s),CSAT average,CSAT responses\r\n");
        foreach (var g in rows)
            sb.Append(Csv.Escape(g.Name)).Append(',').Append(g.Conversations).Append(',').Append(g.Open).Append(',').Append(g.Pending)
              .Append(',').Append(g.Snoozed).Append(',').Append(g.Resolved).Append(',').Append(Num(g.AvgFirstResponseSeconds))
              .Append(',').Append(Num(g.MedianFirstResponseSeconds)).Append(',').Append(Num(g.AvgResolutionSeconds))
              .Append(',').Append(Num(g.CsatAverage)).Append(',').Append(g.CsatResponses).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>CSV of the daily trend: one column per status, then one per channel.</summary>
    public static string DailyCsv(IEnumerable<DayPoint> points, IReadOnlyList<string> channels)
    {
        // The status and channel columns in each row must follow the same sequences as this
        // header, which is why both loops below walk Statuses and channels in the same order.
        var sb = new StringBuilder("Date,Total,");
        sb.Append(string.Join(",", ConversationState.Statuses.Select(s => Csv.Escape(s))));
        // The "channel:" prefix keeps a channel column distinct from a status column of the same
        // name.
        foreach (var channel in channels) sb.Append(',').Append(Csv.Escape("channel:" + channel));
        sb.Append("\r\n");
        foreach (var p in points)
        {
            sb.Append(p.Date).Append(',').Append(p.Total);
            foreach (var status in ConversationState.Statuses)
                sb.Append(',').Append(p.ByStatus.TryGetValue(status, out var n) ? n : 0);
            foreach (var channel in channels)
                sb.Append(',').Append(p.ByChannel.TryGetValue(channel, out var n) ? n : 0);
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>One CSV line per day, then the totals, the rates and the source/question breakdowns the page shows beneath the chart.</summary>
    public static string BotResolutionCsv(BotResolutionSummary s, IEnumerable<(string Source, string Title, int Cited)> sources,
        IEnumerable<(string Question, int Asked)> unanswered)
    {
        static string Cell(string value)
        {
            // The '-' and '@' prefixes are caught as well as '=' and '+'. For example, =SUM(A1) is
            // written as "'=SUM(A1)".
            if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@') value = "'" + value;
            // Every cell is quoted with inner quotes doubled, so commas and line breaks in free
            // text stay inside one cell.
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        var inv = CultureInfo.InvariantCulture;
        // Rates are rounded to four places with an invariant decimal point. For example, 0.123456
        // gives "0.1235", and null gives an empty cell.
        string Rate(double? r) => r is null ? "" : Math.Round(r.Value, 4).ToString(inv);

        var sb = new StringBuilder("Date,Conversations,Resolved,Confirmed,Handed off,Reopened,Pending\r\n");
        foreach (var d in s.Daily)
            sb.Append(d.Date).Append(',').Append(d.Conversations).Append(',').Append(d.Resolved).Append(',').Append(d.Confirmed)
              .Append(',').Append(d.HandedOff).Append(',').Append(d.Reopened).Append(',').Append(d.Pending).Append("\r\n");

        // The blank line after the totals separates the sections for a reader of the file.
        sb.Append("Total,").Append(s.Conversations).Append(',').Append(s.Resolved).Append(',').Append(s.Confirmed)
          .Append(',').Append(s.HandedOff).Append(',').Append(s.Reopened).Append(',').Append(s.Pending).Append("\r\n\r\n");
        sb.Append("Containment rate,").Append(Rate(s.ContainmentRate)).Append("\r\n");
        sb.Append("Resolution rate,").Append(Rate(s.ResolutionRate)).Append("\r\n");
        sb.Append("Bot CSAT,").Append(Rate(s.BotCsat)).Append("\r\n");
        sb.Append("Helpful,").Append(s.HelpfulYes).Append("\r\nNot helpful,").Append(s.HelpfulNo).Append("\r\n\r\n");

        // a source's title is the admin's own text — one that opens with = or + is a spreadsheet formula on the manager's
        // machine, so it is written behind an apostrophe.
        sb.Append("Knowledge source,Times cited\r\n");
        // The source identifier is not written; only the title and its count are.
        foreach (var (_, title, cited) in sources) sb.Append(Cell(title)).Append(',').Append(cited).Append("\r\n");
        sb.Append("\r\nUnanswered question,Times asked\r\n");
        foreach (var (question, asked) in unanswered) sb.Append(Cell(question)).Append(',').Append(asked).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>CSV of the bot's daily split.</summary>
    public static string BotCsv(BotSummary bot)
    {
        var sb = new StringBuilder("Date,Handled by bot,Handed off\r\n");
        foreach (var (date, handled, handedOff) in bot.Daily)
            sb.Append(date).Append(',').Append(handled).Append(',').Append(handedOff).Append("\r\n");
        return sb.ToString();
    }
}
