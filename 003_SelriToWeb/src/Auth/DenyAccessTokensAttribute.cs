using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace SelriTo.Web.Auth;

/// <summary>
/// Refuses access-token logins on an endpoint:
/// <c>[Authorize][DenyAccessTokens]</c> for action-level rules, class-level (on a controller) for
/// setup, secrets and identity management that only an interactive sign-in may touch.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class DenyAccessTokensAttribute : Attribute, IAuthorizationFilter
{
    public const string Refusal =
        "Access tokens cannot change sign-in credentials, reveal secrets or manage administrators."
        + " Sign in to the dashboard for that.";

    /// <summary>
    /// Runs as an authorization filter, so the 403 is set before the action executes.
    /// </summary>
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        if (AccessTokens.IsAccessToken(context.HttpContext.User))
            context.Result = Forbidden();
    }

    /// <summary>The ObjectResult the endpoint helpers return too, so the body shape matches everywhere.</summary>
    public static ObjectResult Forbidden(string? message = null)
        => new(new { message = message ?? Refusal, code = "token_scope" }) { StatusCode = StatusCodes.Status403Forbidden };
}
