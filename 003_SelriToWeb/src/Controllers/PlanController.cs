using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SelriTo.Core.Licensing;
using SelriTo.Web.Services;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Reports the install's current plan and the premium features tiered above
/// it, so the operator UI can show locked features consistently instead of
/// each page hardcoding what the gate would already refuse.
/// </summary>
[ApiController]
[Route("api/v1/plan")]
[Authorize]
public class PlanController : ControllerBase
{
    private readonly IFeatureGate _gate;
    private readonly ILicenseService _license;
    private readonly SeatUsageService _seats;

    public PlanController(IFeatureGate gate, ILicenseService license, SeatUsageService seats)
    {
        _gate = gate;
        _license = license;
        _seats = seats;
    }

    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        // The tier drives both the plan name and each feature's included flag, for admins and
        // agents alike.
        var tier = _gate.CurrentTier;

        // Any authenticated user may call this; the admin role only decides whether license and
        // seat data are filled in.
        var isAdmin = User.IsInRole("Admin");

        // Agent count and license details are install-internal – a logged-in
        // agent learns the locked-feature list (needed for the greyed menu)
        // but not how many people we have licensed.
        var license = isAdmin ? _license.GetCurrentLicense() : null;

        // Seat usage is not fetched at all for non-admins, so seatUsage is null in their response.
        SeatUsage? seatUsage = isAdmin ? await _seats.GetAsync(ct) : null;
        // Coverage end is null when there is no license, and then lapsed is false.
        var coverageEnds = license?.CoverageEndsOn;

        // Included compares tiers by their numeric enum value, so tiers must be declared in
        // ascending order.
        return Ok(new
        {
            edition = PlanFeatures.TierName(tier).ToLowerInvariant(),
            plan = PlanFeatures.TierName(tier),
            pricingUrl = "https://vendor.example/pricing.aspx",
            adoptionMonth = (int?)null,
            features = PlanFeatures.All.Select(f => new
            {
                f.Key,
                f.Label,
                f.Description,
                tier = PlanFeatures.TierName(f.Tier).ToLowerInvariant(),
                included = (int)tier >= (int)f.Tier,
                // Advertised in the catalog (locked, with an upgrade prompt)
                // but no working implementation yet.
                available = f.Available
            }),
            license = license is null ? null : new
            {
                edition = license.EditionName,
                valid = license.IsValid,
                invalidReason = license.InvalidReason,
                licenseFilePath = license.LicenseFilePath,
                recommendedLicensePath = license.RecommendedLicensePath,
                coverageEndsOn = coverageEnds,
                lapsed = coverageEnds.HasValue && coverageEnds.Value.Date < DateTime.UtcNow.Date,
                seatsBought = license.LicenseData?.SeatsOn(DateTime.UtcNow) is int seats and > 0 ? seats : (int?)null,
                updatesUntil = license.UpdatesUntil,
                // Partner agreements carry no per-month paper trail, so the
                // UI shows the advertised cover instead of a chart it has no
                // honest data for.
                isPartnerAgreement = license.LicenseData != null
                                     && EditionPolicy.IsPaidEdition(license.Edition)
                                     && license.LicenseData.Coverage.Count == 0,
                tier = license.LicenseData?.Tier is { } t ? PlanFeatures.TierName(t).ToLowerInvariant() : null
            },
            seatUsage = seatUsage is null ? null : new
            {
                activeAgents = seatUsage.ActiveAgents,
                coveredAgents = seatUsage.CoveredAgents,
                windowDays = seatUsage.WindowDays,
                overCovered = seatUsage.OverCovered,
                // The banner is administration: agents can't buy, so they're
                // not "nagged" about a decision they can't make anyway.
                nag = seatUsage.ShowBannerTo(isAdmin)
            }
        });
    }
}
