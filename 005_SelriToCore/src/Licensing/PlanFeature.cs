namespace SelriTo.Core.Licensing;

/// <summary>One advertised paid feature: its stable key (what the dashboard names), how it is shown,
/// the lowest tier that includes it, and whether it is implemented yet.</summary>
public sealed record PlanFeature(string Key, string Label, string Description, PlanTier Tier, bool Available = true);
