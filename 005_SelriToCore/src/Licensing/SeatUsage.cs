namespace SelriTo.Core.Licensing;

/// <summary>Agents active in the window against the seats the licence covers, for the plan page and its notice.</summary>
public sealed record SeatUsage(int ActiveAgents, int? CoveredAgents, PlanTier Tier, int WindowDays)
{
    /// <summary>True when more agents were active than the licence covers.</summary>
    public bool OverCovered => CoveredAgents is int covered && ActiveAgents > covered;

    /// <summary>Whether the over-coverage notice is shown: to administrators only.</summary>
    public bool ShowBannerTo(bool isAdmin) => isAdmin && OverCovered;
}
