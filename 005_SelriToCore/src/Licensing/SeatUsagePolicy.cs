namespace SelriTo.Core.Licensing;

/// <summary>How active agents are counted against the seats a licence covers (display only; seats never cap).</summary>
public static class SeatUsagePolicy
{
    /// <summary>The audit actions that record a successful sign-in (password or single sign-on).</summary>
    public static IReadOnlySet<string> SignInActions { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "auth.success", "auth.sso.success" };

    /// <summary>
    /// The number of distinct agents (by login name, case-insensitive) that signed in or handled a
    /// conversation; names that are not agents are ignored.
    /// </summary>
    public static int CountActive(IEnumerable<string?> agents, IEnumerable<string?> signedIn, IEnumerable<string?> handled)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in signedIn.Concat(handled))
            if (!string.IsNullOrWhiteSpace(name)) seen.Add(name.Trim());

        var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var agent in agents)
            if (!string.IsNullOrWhiteSpace(agent) && seen.Contains(agent.Trim())) active.Add(agent.Trim());
        return active.Count;
    }

    /// <summary>The seats a valid licence covers on the day; null without a valid licence or a per-agent count.</summary>
    public static int? CoveredAgents(LicenseInfo license, DateTime now) =>
        license.IsValid && license.LicenseData?.SeatsOn(now) is int seats and > 0 ? seats : null;
}
