namespace SelriTo.Core.Licensing;

/// <summary>Answers which paid features this install may use.</summary>
public interface IFeatureGate
{
    /// <summary>The tier in force: the licence's tier, or <see cref="PlanTier.Free"/> without a valid licence.</summary>
    PlanTier CurrentTier { get; }

    /// <summary>True when the feature is included in <see cref="CurrentTier"/> under a valid licence.</summary>
    bool IsEnabled(PaidFeature feature);
}
