using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SelriTo.Core.Licensing;

namespace SelriTo.Web.Util;

/// <summary>
/// The answer to a request for a paid feature this edition does not include: 402 with
/// <c>{ error, code, feature, edition, requiredEdition }</c>, the shape the dashboard opens its
/// upgrade prompt for.
/// </summary>
public static class PaidFeatureResponse
{
    /// <summary>Null when the gate enables the feature; otherwise the 402 answer. A missing gate refuses.</summary>
    public static IActionResult? Check(IFeatureGate? gate, PaidFeature feature) =>
        gate is not null && gate.IsEnabled(feature) ? null : Locked(feature, gate?.CurrentTier ?? PlanTier.Free);

    /// <summary>The 402 answer for a feature, naming the tier in force.</summary>
    public static ObjectResult Locked(PaidFeature feature, PlanTier current = PlanTier.Free) =>
        new(new
        {
            error = PlanFeatures.RefusalMessage(feature),
            code = PlanFeatures.RefusalCode(feature),
            feature = PlanFeatures.Get(feature).Key,
            edition = PlanFeatures.TierName(current).ToLowerInvariant(),
            requiredEdition = PlanFeatures.TierName(PlanFeatures.RequiredTier(feature)).ToLowerInvariant(),
        })
        { StatusCode = StatusCodes.Status402PaymentRequired };
}
