using System.Globalization;
using SelriTo.Core.Domain;

namespace SelriTo.Core.AI.Knowledge;

/// <summary>One UTC day of bot conversations by outcome (Date is yyyy-MM-dd).</summary>
public sealed record BotResolutionDay(string Date, int Conversations, int Resolved, int Confirmed, int HandedOff,
    int Reopened, int Pending);

/// <summary>
/// Outcome of the bot conversations begun in a window. Every conversation is exactly one of:
/// handed off, reopened (the visitor came back to the bot within the reopen hours), not helped
/// (answered "Did that help?" with no), confirmed (answered yes), pending (still inside the
/// reopen hours) or assumed (resolved: no handoff and no return). Resolved = confirmed + assumed.
/// ContainmentRate is the share not handed off, ResolutionRate resolved over the conversations
/// already judged (pending left out), BotCsat helpful yes over all helpful answers; each is null
/// without anything to divide by.
/// </summary>
public sealed record BotResolutionSummary(
    int Conversations, int Resolved, int Confirmed, int Assumed, int HandedOff, int Reopened, int NotHelped, int Pending,
    int HelpfulYes, int HelpfulNo, double? ContainmentRate, double? ResolutionRate, double? BotCsat,
    IReadOnlyList<BotResolutionDay> Daily);

/// <summary>Judges recorded bot conversations for the bot-resolution report and the report e-mail.</summary>
public static class BotResolution
{
    private enum Outcome { HandedOff, Reopened, NotHelped, Confirmed, Pending, Assumed }

    /// <param name="rows">Conversations begun from <paramref name="fromUtc"/> until <paramref name="reopenHours"/>
    /// past <paramref name="toUtc"/>: the later ones only tell whether a visitor came back.</param>
    public static BotResolutionSummary Compute(IReadOnlyList<BotConversation> rows, DateTime fromUtc, DateTime toUtc,
        int reopenHours, DateTime nowUtc)
    {
        var window = TimeSpan.FromHours(Math.Max(0, reopenHours));
        var byVisitor = rows.GroupBy(r => r.VisitorId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.StartedAt).ToList(), StringComparer.Ordinal);

        var judged = rows.Where(r => r.StartedAt >= fromUtc && r.StartedAt < toUtc)
            .Select(r => (Row: r, Outcome: Judge(r, byVisitor[r.VisitorId], window, nowUtc)))
            .ToList();

        int Count(Outcome o) => judged.Count(j => j.Outcome == o);
        var total = judged.Count;
        var confirmed = Count(Outcome.Confirmed);
        var assumed = Count(Outcome.Assumed);
        var handedOff = Count(Outcome.HandedOff);
        var pending = Count(Outcome.Pending);
        var yes = judged.Count(j => j.Row.Helpful == true);
        var no = judged.Count(j => j.Row.Helpful == false);

        var daily = new List<BotResolutionDay>();
        var byDay = judged.ToLookup(j => j.Row.StartedAt.Date);
        // Every day of the window, empty ones included, capped so an open range cannot run away.
        for (var day = fromUtc.Date; day < toUtc && daily.Count < 1000; day = day.AddDays(1))
        {
            var d = byDay[day].ToList();
            int C(Outcome o) => d.Count(j => j.Outcome == o);
            daily.Add(new BotResolutionDay(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), d.Count,
                C(Outcome.Confirmed) + C(Outcome.Assumed), C(Outcome.Confirmed), C(Outcome.HandedOff),
                C(Outcome.Reopened), C(Outcome.Pending)));
        }

        return new BotResolutionSummary(total, confirmed + assumed, confirmed, assumed, handedOff,
            Count(Outcome.Reopened), Count(Outcome.NotHelped), pending, yes, no,
            total == 0 ? null : (double)(total - handedOff) / total,
            total - pending == 0 ? null : (double)(confirmed + assumed) / (total - pending),
            yes + no == 0 ? null : (double)yes / (yes + no),
            daily);
    }

    private static Outcome Judge(BotConversation row, List<BotConversation> visitorRows, TimeSpan window, DateTime nowUtc)
    {
        if (row.HandedOffAt is not null) return Outcome.HandedOff;
        var until = row.LastTurnAt + window;
        // Came back: the same visitor started another bot conversation after this one's last turn
        // and within the reopen window.
        if (visitorRows.Any(o => !ReferenceEquals(o, row) && o.StartedAt > row.LastTurnAt && o.StartedAt <= until))
            return Outcome.Reopened;
        if (row.Helpful == false) return Outcome.NotHelped;
        if (row.Helpful == true) return Outcome.Confirmed;
        return nowUtc < until ? Outcome.Pending : Outcome.Assumed;
    }
}
