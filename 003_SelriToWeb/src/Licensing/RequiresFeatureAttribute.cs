using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.Licensing;

namespace SelriTo.Web.Util;

/// <summary>
/// Refuses the action with <see cref="PaidFeatureResponse"/> (402) unless the
/// <see cref="IFeatureGate"/> enables the feature. Runs after authorization (so 401/403 come
/// first) and before model binding (the body is not read). Without a registered gate it refuses.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class RequiresFeatureAttribute(PaidFeature feature) : Attribute, IResourceFilter
{
    /// <summary>The feature the action needs.</summary>
    public PaidFeature Feature { get; } = feature;

    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        var gate = context.HttpContext.RequestServices.GetService<IFeatureGate>();
        if (PaidFeatureResponse.Check(gate, Feature) is { } locked) context.Result = locked;
    }

    public void OnResourceExecuted(ResourceExecutedContext context) { }
}
