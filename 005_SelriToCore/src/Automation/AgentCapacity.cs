using System.Text.Json;

namespace SelriTo.Core.Automation;

/// <summary>
/// How many live chats an agent may hold at once. Setting "MaxSessions" is the global limit,
/// "Agents.Capacity" a JSON map of login → own limit. 0 means no limit.
/// </summary>
public static class AgentCapacity
{
    /// <summary>The per-agent map; unreadable JSON or negative entries give nothing. Logins compare without case.</summary>
    public static Dictionary<string, int> Parse(string? json)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return map;
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, int>>(json);
            if (parsed != null)
                foreach (var (login, cap) in parsed)
                    if (!string.IsNullOrWhiteSpace(login) && cap >= 0) map[login.Trim()] = cap;
        }
        catch (JsonException) { }
        return map;
    }

    public static string Serialize(IReadOnlyDictionary<string, int> capacity) => JsonSerializer.Serialize(capacity);

    /// <summary>The global limit; missing, unreadable or negative is 0 (no limit).</summary>
    public static int ParseGlobal(string? raw) => int.TryParse(raw?.Trim(), out var n) && n > 0 ? n : 0;

    /// <summary>Own limits apply only when the plan includes them; otherwise the map is empty.</summary>
    public static IReadOnlyDictionary<string, int> ForTier(IReadOnlyDictionary<string, int> capacity, bool enabled)
        => enabled ? capacity : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The agent's own limit when set, else the global one.</summary>
    public static int Effective(string? agentId, IReadOnlyDictionary<string, int> own, int global)
        => agentId != null && own.TryGetValue(agentId, out var cap) ? cap : global;
}

/// <summary>
/// Settings of automatic assignment: "AutoAssign.Enabled", ".Method", ".OfferTimeoutSeconds",
/// ".DepartmentOverrides" (department id → on/off) and ".Teams" (department id → team id; 0 is the default).
/// </summary>
public static class AgentAssignment
{
    public const string RoundRobin = "round_robin";
    public const string Balanced = "balanced";
    public const int DefaultOfferTimeoutSeconds = 60;

    public static readonly IReadOnlyList<string> Methods = [RoundRobin, Balanced];

    public static bool IsEnabled(string? raw) => string.Equals(raw?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

    public static string NormalizeMethod(string? raw)
    {
        var m = raw?.Trim().ToLowerInvariant();
        return m != null && Methods.Contains(m) ? m : RoundRobin;
    }

    /// <summary>10 to 300 seconds; anything else is the default.</summary>
    public static int ParseOfferTimeout(string? raw)
        => int.TryParse(raw?.Trim(), out var s) && s is >= 10 and <= 300 ? s : DefaultOfferTimeoutSeconds;

    public static Dictionary<int, bool> ParseOverrides(string? json) => ParseMap<bool>(json);

    public static string SerializeOverrides(IReadOnlyDictionary<int, bool> overrides) => JsonSerializer.Serialize(overrides);

    public static Dictionary<int, int> ParseTeamTargets(string? json) => ParseMap<int>(json);

    public static string SerializeTeamTargets(IReadOnlyDictionary<int, int> targets) => JsonSerializer.Serialize(targets);

    /// <summary>Whether a department's chats are handed out: its override, else the global switch.</summary>
    public static bool EnabledFor(bool global, IReadOnlyDictionary<int, bool> overrides, int departmentId)
        => overrides.TryGetValue(departmentId, out var on) ? on : global;

    /// <summary>The team a department's chats go to: its own target, else the default (key 0), else none.</summary>
    public static int? TeamFor(IReadOnlyDictionary<int, int> targets, int departmentId)
        => targets.TryGetValue(departmentId, out var t) ? t : targets.TryGetValue(0, out var d) ? d : null;

    private static Dictionary<int, T> ParseMap<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<Dictionary<int, T>>(json) ?? new(); }
        catch (JsonException) { return new(); }
        catch (NotSupportedException) { return new(); }
    }
}
