/*
 * Loads and validates SLA policies from a JSON setting, picks the one that applies to a support
 * session and computes its target deadlines. Parse runs each stored policy through Validate and
 * keeps the normalized copies. Effective substitutes one legacy first-response policy when nothing
 * is configured. Select takes the first matching policy, and Evaluate turns it into SlaTarget
 * values through SlaSchedule. AddBreachKind maintains the comma-separated list of breached kinds
 * in the fixed order of Kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Util;

// A policy names what a conversation must meet. A null priority is the
// catch-all; a null target means no obligation.
// The same shape is stored as JSON under setting "Sla.Policies" and posted by
// the management form.
public sealed class SlaPolicy
{
    public string Name { get; set; } = "";
    public int? DepartmentId { get; set; }
    public string? Priority { get; set; }
    public int? FirstResponseMinutes { get; set; }
    public int? NextResponseMinutes { get; set; }
    public int? ResolutionMinutes { get; set; }
    public bool BusinessHoursOnly { get; set; } = true;
}

public static class SlaPolicies
{
    public const string SettingName = "Sla.Policies";

    public const string FirstResponse = "first_response";
    public const string NextResponse = "next_response";
    public const string Resolution = "resolution";

    public const int MaxPolicies = 20;
    public const int MaxNameLength = 100;

    /// <summary>
    /// Camel-case names with case-insensitive reads accept both the stored setting and form posts.
    /// Null targets are left out when written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Cross-layer evaluation enumerates this constant instead of
    /// accepting another writer's spelling.</summary>
    public static readonly IReadOnlyList<string> Kinds =
        [FirstResponse, NextResponse, Resolution];

    public static List<SlaPolicy> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            var parsed = JsonSerializer.Deserialize<List<SlaPolicy>>(json, Json) ?? new();
            // Revalidate on read: the setting is sysadmin-writable, so a
            // hand-edited row must not crash the pipeline.
            var valid = new List<SlaPolicy>();
            foreach (var p in parsed)
            {
                // Each entry is validated on its own, so one bad policy is dropped while the
                // others survive. Only the normalized copy is kept.
                if (p is not null && Validate(new[] { p }, out var normalized) is null)
                    valid.Add(normalized[0]);
            }
            // At most the first MaxPolicies valid entries are kept, in stored order.
            return valid.Take(MaxPolicies).ToList();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public static string Serialize(IEnumerable<SlaPolicy> policies)
        => JsonSerializer.Serialize(policies.ToList(), Json);

    /// <summary>Null when every policy is usable; otherwise the message the
    /// management page shows before saving.</summary>
    public static string? Validate(IEnumerable<SlaPolicy> input, out List<SlaPolicy> normalized)
    {
        normalized = new();
        // Names are compared case-insensitively after trimming, so "Gold" and " gold " count as
        // duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var policy in input)
        {
            if (policy is null) return "Policies must be objects.";

            string name = string.IsNullOrWhiteSpace(policy.Name) ? null! : policy.Name.Trim();
            if (name is null || name.Length > MaxNameLength)
                return $"Every policy needs a name of 1-{MaxNameLength} characters.";
            if (!names.Add(name))
                return $"Two policies are called '{name}'.";

            string? priority = null;
            if (!string.IsNullOrWhiteSpace(policy.Priority))
            {
                priority = ConversationState.NormalizePriority(policy.Priority);
                if (priority is null)
                    return $"Policy '{name}': priority must be one of {string.Join(", ", ConversationState.Priorities)}.";
            }

            // Zero passes this check and is stored as null below, which makes it a catch-all like
            // a missing department. Negative ids are rejected.
            if (policy.DepartmentId is { } dept && dept < 0)
                return $"Policy '{name}': department must be a department id.";

            foreach (var (label, target) in new[]
            {
                ("first response", policy.FirstResponseMinutes),
                ("next response", policy.NextResponseMinutes),
                (Resolution, policy.ResolutionMinutes)
            })
            {
                // 43200 minutes is 30 days. Empty targets skip this check.
                if (target is { } m && (m < 1 || m > 43200))
                    return $"Policy '{name}': the {label} target must be 1 to 43200 minutes, or empty.";
            }

            if (policy.FirstResponseMinutes is null && policy.NextResponseMinutes is null
                && policy.ResolutionMinutes is null)
                return $"Policy '{name}' sets no target.";

            normalized.Add(new SlaPolicy
            {
                Name = name,
                DepartmentId = policy.DepartmentId is > 0 ? policy.DepartmentId : null,
                Priority = priority,
                FirstResponseMinutes = policy.FirstResponseMinutes,
                NextResponseMinutes = policy.NextResponseMinutes,
                ResolutionMinutes = policy.ResolutionMinutes,
                BusinessHoursOnly = policy.BusinessHoursOnly
            });
            // The count is checked after the add, so the 21st policy is rejected while MaxPolicies
            // is 20.
            if (normalized.Count > MaxPolicies)
                return $"At most {MaxPolicies} policies.";
        }

        return null;
    }

    /// <summary>The flat pre-policy setting becomes one catch-all policy, so an
    /// existing operator keeps the exact behaviour they configured.
    /// </summary>
    public static List<SlaPolicy> Effective(List<SlaPolicy> configured, int? legacyFirstResponseMinutes,
        bool advancedEnabled = true)
    {
        if (!advancedEnabled) configured = new();
        // Configured policies always win. With none configured, a legacy value that is null, zero
        // or below leaves the list empty, while 60 yields one catch-all policy with a 60-minute
        // first-response target.
        if (configured.Count > 0 || legacyFirstResponseMinutes is not > 0) return configured;
        return new() { new SlaPolicy { Name = "First response", FirstResponseMinutes = legacyFirstResponseMinutes, BusinessHoursOnly = true } };
    }

    /// <summary>The first policy, in list order, whose conditions match the
    /// conversation.</summary>
    public static SlaPolicy? Select(IEnumerable<SlaPolicy> policies, SupportSession s)
    {
        string? priority = ConversationState.EffectivePriority(s);
        // Order matters: a catch-all listed first matches every session and hides any more
        // specific policy after it.
        return policies.FirstOrDefault(p =>
            (p.DepartmentId is null || p.DepartmentId == s.DepartmentId)
            && (p.Priority is null || p.Priority == priority));
    }

    public static List<SlaTarget> Evaluate(SupportSession s, SlaPolicy policy,
        SlaSchedule schedule, DateTime nowUtc)
    {
        var targets = new List<SlaTarget>();
        string status = ConversationState.EffectiveStatus(s);
        var start = Utc(s.BeginTime);

        // A snoozed conversation with no agent reply gets no first-response target. Once a reply
        // exists, the target is kept with the reply time as its met time.
        if (policy.FirstResponseMinutes is { } first
            && (status != "snoozed" || s.FirstAgentReplyAt is not null))
        {
            targets.Add(Target(FirstResponse, first, start, s.FirstAgentReplyAt is { } f ? Utc(f) : null,
                schedule, nowUtc));
        }
        // This target applies only after the first agent reply, while AwaitingReplySince is set
        // and the status is open or pending. It is measured from AwaitingReplySince with no met
        // time.
        if (policy.NextResponseMinutes is { } next
            && s.FirstAgentReplyAt is not null && s.AwaitingReplySince is { } since
            && status is "open" or "pending")
        {
            targets.Add(Target(NextResponse, next, Utc(since), null, schedule, nowUtc));
        }
        if (policy.ResolutionMinutes is { } res)
        {
            // Resolution counts as met only when the status is resolved and ResolvedAt is set.
            // Otherwise it runs against the deadline.
            targets.Add(Target(Resolution, res, start,
                status == "resolved" && s.ResolvedAt is { } r ? Utc(r) : null,
                schedule, nowUtc));
        }
        return targets;
    }

    private static SlaTarget Target(string kind, int minutes, DateTime start, DateTime? met,
        SlaSchedule schedule, DateTime now)
    {
        // SlaSchedule derives the deadline and state from the start time, target minutes, now and
        // the met time.
        var e = schedule.Evaluate(start, minutes, now, met);
        return new SlaTarget(kind, minutes, start, e.DeadlineUtc, met, e.State);
    }

    /// <summary>
    /// Relabels Kind as Utc without shifting the clock value, so stored times are taken to be UTC
    /// already.
    /// </summary>
    private static DateTime Utc(DateTime t)
        => t.Kind == DateTimeKind.Utc ? t : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    public static string AddBreachKind(string? existing, string kind)
    {
        var kinds = (existing ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        if (!kinds.Contains(kind)) kinds.Add(kind);
        // Output follows the order of Kinds and drops anything not in it. For example,
        // "resolution,bogus" plus "first_response" gives "first_response,resolution".
        return string.Join(",", Kinds.Where(kinds.Contains));
    }
}
