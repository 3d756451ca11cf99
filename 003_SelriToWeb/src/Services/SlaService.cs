using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>
/// The SLA settings as the rest of the program reads them: the first-response target
/// ("Sla.FirstResponseMinutes"), the policies ("Sla.Policies") and the working-hours schedules
/// that decide when the clock runs, plus first-response evaluation over a set of conversations.
/// </summary>
public sealed class SlaService
{
    private readonly ISettingsRepository _settings;
    private readonly IChannelRepository? _channels;

    public SlaService(ISettingsRepository settings, IChannelRepository? channels = null)
    {
        _settings = settings;
        _channels = channels;
    }

    /// <summary>First-response standing of one conversation.</summary>
    public sealed record FirstResponseStatus(int SessionId, string? DisplayName, string? AgentUserId,
        DateTime BeginTimeUtc, DateTime? DeadlineUtc, DateTime? FirstReplyUtc, SlaState State, int RemainingBusinessMinutes);

    /// <summary>Counts by standing; AttainmentPercent is met of met + breached (null when neither).</summary>
    public sealed record Summary(int Met, int Breached, int AtRisk, int OnTrack, double? AttainmentPercent,
        IReadOnlyList<FirstResponseStatus> Actionable);

    /// <summary>First-response results for the conversations begun in a window.</summary>
    public sealed record RangeEvaluation(int TargetMinutes, IReadOnlyList<FirstResponseStatus> Statuses,
        IReadOnlyList<SupportSession> Sessions, bool Truncated);

    /// <summary>A target of 1 to 43200 minutes; anything else means no target.</summary>
    public static int? ParseTargetMinutes(string? raw)
        => int.TryParse(raw?.Trim(), out var m) && m is >= 1 and <= 43200 ? m : null;

    public async Task<int?> GetTargetMinutesAsync(CancellationToken ct = default)
        => ParseTargetMinutes(await _settings.LoadSettingAsync("Sla.FirstResponseMinutes", ct));

    /// <summary>The account-wide working hours.</summary>
    public async Task<SlaSchedule> GetScheduleAsync(CancellationToken ct = default)
        => SlaSchedule.Parse(await _settings.LoadSettingAsync(BusinessHours.GlobalScheduleSetting, ct));

    /// <summary>Each conversation's schedule: its inbox's own hours, else the account-wide ones.</summary>
    public Task<Func<SupportSession, SlaSchedule>> GetScheduleResolverAsync(CancellationToken ct = default)
        => BusinessHours.SlaResolverAsync(_settings, _channels, ct);

    public async Task<SlaSchedule> GetScheduleForAsync(SupportSession session, CancellationToken ct = default)
        => SlaSchedule.Parse(await BusinessHours.ForSessionAsync(session, _settings, _channels, ct));

    /// <summary>The policies in force: the saved ones, or the legacy first-response target as one catch-all.</summary>
    public async Task<List<SlaPolicy>> GetPoliciesAsync(CancellationToken ct = default)
        => SlaPolicies.Effective(SlaPolicies.Parse(await _settings.LoadSettingAsync(SlaPolicies.SettingName, ct)),
            await GetTargetMinutesAsync(ct), true);

    /// <summary>
    /// First-response standing of each conversation against <paramref name="targetMinutes"/> of its own
    /// working time. A snoozed conversation nobody has answered yet is left out, as the policies do.
    /// </summary>
    public static IReadOnlyList<FirstResponseStatus> Evaluate(IEnumerable<SupportSession> sessions,
        Func<SupportSession, SlaSchedule> scheduleFor, int targetMinutes, DateTime nowUtc)
    {
        var result = new List<FirstResponseStatus>();
        foreach (var s in sessions)
        {
            if (s.FirstAgentReplyAt is null && ConversationState.EffectiveStatus(s) == "snoozed") continue;
            var begin = Utc(s.BeginTime);
            DateTime? reply = s.FirstAgentReplyAt is { } r ? Utc(r) : null;
            var e = scheduleFor(s).Evaluate(begin, targetMinutes, nowUtc, reply);
            result.Add(new FirstResponseStatus(s.SessionId, s.DisplayName, s.AgentUserId, begin, e.DeadlineUtc, reply,
                e.State, e.RemainingMinutes));
        }
        return result;
    }

    /// <summary>
    /// The counts, and up to <paramref name="maxActionable"/> conversations still waiting for a first reply
    /// that are breached or at risk - the most urgent (earliest deadline) first.
    /// </summary>
    public static Summary Summarize(IReadOnlyList<FirstResponseStatus> statuses, int maxActionable)
    {
        int Count(SlaState st) => statuses.Count(s => s.State == st);
        var met = Count(SlaState.Met);
        var breached = Count(SlaState.Breached);
        var actionable = statuses
            .Where(s => s.FirstReplyUtc is null && s.State is SlaState.Breached or SlaState.AtRisk)
            .OrderBy(s => s.DeadlineUtc ?? DateTime.MaxValue)
            .Take(Math.Max(0, maxActionable))
            .ToList();
        return new Summary(met, breached, Count(SlaState.AtRisk), Count(SlaState.OnTrack),
            Attainment(met, breached), actionable);
    }

    /// <summary>
    /// First-response results for conversations begun in [from, to); null when no first-response target is set.
    /// At most <paramref name="max"/> conversations are read; Truncated says the cap was reached.
    /// </summary>
    public async Task<RangeEvaluation?> EvaluateRangeAsync(ISessionRepository sessions, DateTime fromUtc, DateTime toUtc,
        int max, DateTime nowUtc, CancellationToken ct = default)
    {
        if (await GetTargetMinutesAsync(ct) is not int target) return null;
        var rows = await sessions.SearchAsync(fromUtc, toUtc, maxResults: max, ct: ct);
        var resolver = await GetScheduleResolverAsync(ct);
        return new RangeEvaluation(target, Evaluate(rows, resolver, target, nowUtc), rows, rows.Count >= max);
    }

    internal static double? Attainment(int met, int breached)
        => met + breached == 0 ? null : Math.Round(met * 100.0 / (met + breached), 1);

    private static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Utc ? t : DateTime.SpecifyKind(t, DateTimeKind.Utc);
}

/// <summary>Breakdowns behind the SLA report: first-response results and recorded breaches, grouped.</summary>
public static class SlaReport
{
    public sealed record FirstResponseRow(string Key, string Name, int Conversations, int Met, int Breached,
        int AtRisk, int OnTrack, double? AttainmentPercent);

    public sealed record BreachRow(string Key, string Name, int Breaches, int FirstResponse, int NextResponse, int Resolution);

    public static FirstResponseRow FirstResponseTotals(IReadOnlyCollection<SlaService.FirstResponseStatus> statuses)
        => Row("all", "All conversations", statuses);

    /// <summary>One row per key, most conversations first.</summary>
    public static List<FirstResponseRow> FirstResponseBy(IReadOnlyCollection<SlaService.FirstResponseStatus> statuses,
        Func<SlaService.FirstResponseStatus, string> key, Func<string, string> name)
        => statuses.GroupBy(s => key(s) ?? "")
            .Select(g => Row(g.Key, name(g.Key), g.ToList()))
            .OrderByDescending(r => r.Conversations).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Breaches per key and kind, most breaches first.</summary>
    public static List<BreachRow> BreachesBy(IReadOnlyCollection<SlaBreachReportRow> breaches,
        Func<SlaBreachReportRow, string> key, Func<string, string> name)
        => breaches.GroupBy(b => key(b) ?? "")
            .Select(g => new BreachRow(g.Key, name(g.Key), g.Count(),
                g.Count(b => b.Kind == SlaPolicies.FirstResponse),
                g.Count(b => b.Kind == SlaPolicies.NextResponse),
                g.Count(b => b.Kind == SlaPolicies.Resolution)))
            .OrderByDescending(r => r.Breaches).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static FirstResponseRow Row(string key, string name, IReadOnlyCollection<SlaService.FirstResponseStatus> rows)
    {
        var met = rows.Count(s => s.State == SlaState.Met);
        var breached = rows.Count(s => s.State == SlaState.Breached);
        return new FirstResponseRow(key, name, rows.Count, met, breached,
            rows.Count(s => s.State == SlaState.AtRisk), rows.Count(s => s.State == SlaState.OnTrack),
            SlaService.Attainment(met, breached));
    }
}
