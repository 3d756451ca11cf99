/*
 * Shapes for the plan endpoint: the tier and feature catalogue, seat usage and licence state. Most
 * properties take other wire keys through JsonPropertyName, so the C# names do not match the JSON.
 */
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

/// <summary>GET plan: the tier, the feature catalogue, the licence and the seat usage.</summary>
public sealed class PlanInfo
{
    /// <summary>
    /// Tier comes from "edition" and TierName from "plan".
    /// </summary>
    [JsonPropertyName("edition")] public string Tier { get; set; } = "";
    [JsonPropertyName("plan")] public string TierName { get; set; } = "";
    [JsonPropertyName("pricingUrl")] public string? UpgradeUrl { get; set; }
    /// <summary>
    /// Read from "seatUsage"; null when absent, as License is.
    /// </summary>
    [JsonPropertyName("seatUsage")] public PlanSeatsInfo? Seats { get; set; }
    public PlanLicenseInfo? License { get; set; }
    public List<PlanFeatureInfo> Features { get; set; } = new();
}

public sealed class PlanSeatsInfo
{
    /// <summary>
    /// Active comes from "activeAgents"; Covered comes from "coveredAgents" and is nullable.
    /// </summary>
    [JsonPropertyName("activeAgents")] public int Active { get; set; }
    [JsonPropertyName("coveredAgents")] public int? Covered { get; set; }
    public int WindowDays { get; set; }
    public bool OverCovered { get; set; }
    /// <summary>Whether this user is shown the over-seats notice.</summary>
    [JsonPropertyName("nag")] public bool ShowBanner { get; set; }
}

public sealed class PlanLicenseInfo
{
    [JsonPropertyName("licenseFilePath")] public string? FilePath { get; set; }
    [JsonPropertyName("recommendedLicensePath")] public string RecommendedPath { get; set; } = "";
    public string Edition { get; set; } = "";
    public bool Valid { get; set; }
    public string? InvalidReason { get; set; }
    public DateTime? CoverageEndsOn { get; set; }
    /// <summary>
    /// Read from "lapsed"; PaidSeats below comes from "seatsBought" and Perpetual from
    /// "isPartnerAgreement".
    /// </summary>
    [JsonPropertyName("lapsed")] public bool CoverageLapsed { get; set; }
    [JsonPropertyName("seatsBought")] public int? PaidSeats { get; set; }
    [JsonPropertyName("isPartnerAgreement")] public bool Perpetual { get; set; }
    public DateTime? UpdatesUntil { get; set; }
}

public sealed class PlanFeatureInfo
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Description { get; set; } = "";
    public string Tier { get; set; } = "";
    public bool Available { get; set; }
    /// <summary>
    /// Available and Included are separate flags sent by the server; neither is derived from the
    /// other here.
    /// </summary>
    public bool Included { get; set; }
}
