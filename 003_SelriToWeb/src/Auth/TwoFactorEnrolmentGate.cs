using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace SelriTo.Web.Auth;

/// <summary>
/// What someone who is REQUIRED to hold a second factor may still do while they
/// have not got one: see who they are, set up and enable an authenticator, change
/// their password and sign out.
///
/// <para>Single sign-on sessions and access tokens are not intercepted
/// (<see cref="TwoFactorPolicy.MustEnrol"/>).</para>
/// </summary>
public static class TwoFactorEnrolmentGate
{
    /// <summary>error code the desktop client shows an enrolment message for.</summary>
    public const string Code = "two_factor_enrolment_required";

    public const string Message =
        "Your organisation requires two-factor sign-in, and this account has not set it up " +
        "yet. Sign in to the web dashboard to set up an authenticator app (it takes a minute), " +
        "then carry on.";

    /// <summary>The requests an unenrolled-but-required account may still make.</summary>
    public static readonly IReadOnlyList<(string Method, string Path)> Allowed =
    [
        ("GET", "/api/v1/auth/me"),
        ("POST", "/api/v1/auth/2fa/setup"),
        ("POST", "/api/v1/auth/2fa/enable"),
        ("POST", "/api/v1/auth/change-password"),
        ("POST", "/api/v1/auth/logout")
    ];

    /// <summary>Whether this request is exempt from the requirement.</summary>
    public static bool IsAllowed(string method, PathString path) =>
        Allowed.Any(a => string.Equals(a.Method, method, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(a.Path, path.Value?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The middleware body: refuses authorised API traffic on behalf of an account
    /// the policy requires but which has not enrolled. Sign-ins are not intercepted
    /// here — they are unauthenticated, and must succeed so the client can run the
    /// forced enrolment.
    /// </summary>
    public static async Task InvokeAsync(HttpContext context, Func<Task> next)
    {
        var path = context.Request.Path;
        // The policy and account are read only for authenticated /api or /hubs traffic that is not
        // an access token, not sso and not on the allowlist. StartsWithSegments matches "/api" and
        // "/api/x" but not "/apix".
        if (context.User.Identity?.IsAuthenticated == true &&
            (path.StartsWithSegments("/api") || path.StartsWithSegments("/hubs")) &&
            !AccessTokens.IsAccessToken(context.User) &&
            !TwoFactorPolicy.IsSsoSession(context.User) &&
            !IsAllowed(context.Request.Method, path))
        {
            var login = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
            if (!string.IsNullOrEmpty(login))
            {
                var requirement = await TwoFactorPolicy.GetAsync(context.RequestServices, context.RequestAborted);
                // With the policy Off, no account state is read at all.
                if (requirement != TwoFactorRequirement.Off)
                {
                    var state = await SessionBinding.GetStateAsync(context.RequestServices, login, context.RequestAborted);
                    // viaSso is passed as false because sso sessions were already excluded above.
                    // An account with no password hash, including an unknown login, is never
                    // refused here.
                    if (state.PasswordHash != null &&
                        TwoFactorPolicy.MustEnrol(requirement, state.IsAdmin, state.TotpEnabled, false))
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        // no-store keeps the refusal out of caches, so a request made after
                        // enrolling is not answered with a stored 403.
                        context.Response.Headers.CacheControl = "no-store";
                        await context.Response.WriteAsJsonAsync(new { error = Message, code = Code },
                            context.RequestAborted);
                        // Returning without calling next ends the pipeline for this request.
                        return;
                    }
                }
            }
        }

        await next();
    }
}
