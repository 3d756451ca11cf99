namespace SelriTo.Core.Licensing;

/// <summary>The paid-feature gate over the <see cref="ILicenseService"/>.</summary>
public sealed class FeatureGate(ILicenseService license) : IFeatureGate
{
    /// <inheritdoc />
    public PlanTier CurrentTier => TierOf(license.GetCurrentLicense());

    /// <inheritdoc />
    public bool IsEnabled(PaidFeature feature)
    {
        var current = license.GetCurrentLicense();
        return current.IsValid && TierOf(current) >= PlanFeatures.RequiredTier(feature);
    }

    /// <summary>The licence's tier while it is valid and its coverage runs; otherwise Free.</summary>
    private static PlanTier TierOf(LicenseInfo current)
    {
        if (!current.IsValid || current.LicenseData is null) return PlanTier.Free;
        if (current.CoverageEndsOn is { } ends && ends.Date < DateTime.UtcNow.Date) return PlanTier.Free;
        return current.LicenseData.Tier;
    }
}
