namespace SelriTo.Core.Licensing;

/// <summary>
/// The install's licence as last read by the <see cref="ILicenseService"/>. Only the licence service
/// creates one; this build verifies no licence file (it holds no vendor public key), so every
/// instance describes an unlicensed install.
/// </summary>
public sealed class LicenseInfo
{
    private LicenseInfo(bool isValid, string? invalidReason, string edition, string? licenseFilePath,
        string recommendedLicensePath, LicenseData? licenseData, DateTime? coverageEndsOn, DateTime? updatesUntil)
    {
        IsValid = isValid;
        InvalidReason = invalidReason;
        Edition = edition;
        LicenseFilePath = licenseFilePath;
        RecommendedLicensePath = recommendedLicensePath;
        LicenseData = licenseData;
        CoverageEndsOn = coverageEndsOn;
        UpdatesUntil = updatesUntil;
    }

    /// <summary>True only for a licence file whose signature was verified.</summary>
    public bool IsValid { get; }

    /// <summary>Why the install is not licensed; null when it is. Safe to show to any caller.</summary>
    public string? InvalidReason { get; }

    /// <summary>The edition code, lower-case ("community" when unlicensed).</summary>
    public string Edition { get; }

    /// <summary>The edition's display name.</summary>
    public string EditionName => Edition switch
    {
        "freelancer" => PlanFeatures.TierName(PlanTier.Freelancer),
        "premium" => PlanFeatures.TierName(PlanTier.Premium),
        "enterprise" => PlanFeatures.TierName(PlanTier.Enterprise),
        _ => PlanFeatures.TierName(PlanTier.Free),
    };

    /// <summary>Where a licence file was found; null when none is present.</summary>
    public string? LicenseFilePath { get; }

    /// <summary>Where a licence file is looked for.</summary>
    public string RecommendedLicensePath { get; }

    /// <summary>The verified contents of the licence; null when nothing was verified.</summary>
    public LicenseData? LicenseData { get; }

    /// <summary>The end of paid coverage; null without a verified licence.</summary>
    public DateTime? CoverageEndsOn { get; }

    /// <summary>The last day whose builds the licence covers; null without a verified licence.</summary>
    public DateTime? UpdatesUntil { get; }

    /// <summary>Whether the licence allows the AI chatbot (a verified licence of a paid tier).</summary>
    public bool AllowsAiChatbot => IsValid && LicenseData is { Tier: >= PlanTier.Freelancer };

    /// <summary>An unlicensed install: Community edition, nothing verified.</summary>
    internal static LicenseInfo Unlicensed(string? licenseFilePath, string recommendedLicensePath, string reason) =>
        new(false, reason, "community", licenseFilePath, recommendedLicensePath, null, null, null);
}

/// <summary>The verified contents of a licence file.</summary>
public sealed class LicenseData
{
    internal LicenseData(PlanTier tier, IReadOnlyList<LicenseCoverage> coverage)
    {
        Tier = tier;
        Coverage = coverage;
    }

    /// <summary>The tier the licence grants.</summary>
    public PlanTier Tier { get; }

    /// <summary>The paid periods with their seat counts; empty for a partner agreement.</summary>
    public IReadOnlyList<LicenseCoverage> Coverage { get; }

    /// <summary>The seats paid for on a day; null when no period covers it.</summary>
    public int? SeatsOn(DateTime day)
    {
        var date = day.Date;
        int? seats = null;
        foreach (var period in Coverage)
            if (period.From.Date <= date && date <= period.Until.Date)
                seats = Math.Max(seats ?? 0, period.Seats);
        return seats;
    }
}

/// <summary>One paid period of a licence: the days it covers (inclusive) and the seats bought.</summary>
public sealed record LicenseCoverage(DateTime From, DateTime Until, int Seats);
