using Microsoft.AspNetCore.Http;
using SelriTo.Web.Util;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SelriTo.Web.Auth
{
    /// <summary>
    /// While an account's password is the demo one from the install package, confines that session to
    /// the few calls that can do something about it.
    ///
    /// Anyone can look the demo password up, so while it is still in use every other call under
    /// <c>/api</c> and <c>/hubs</c> answers 403. Once the password is changed nothing in here applies.
    ///
    /// What is allowed: fetching the profile, changing the password and signing out.
    /// </summary>
    public static class PasswordChangeGate
    {
        public const string Code = "password_change_required";
        public const string Message = "This account still uses the demo password from the install package, which anyone can look up. Set a new password first: sign in to the web dashboard, or POST /api/v1/auth/change-password.";

        /// <summary>
        /// The calls allowed before the password has been changed.
        /// </summary>
        public static readonly IReadOnlyList<(string Method, string Path)> Allowed = new[]
        {
            (HttpMethods.Get, "/api/v1/auth/me"),
            (HttpMethods.Post, "/api/v1/auth/change-password"),
            (HttpMethods.Post, "/api/v1/auth/logout"),
        };

        /// <summary>
        /// Trailing slashes are trimmed and method and path are matched case-insensitively, so
        /// "/api/v1/auth/me/" is allowed too. The query string is not part of the path.
        /// </summary>
        public static bool IsAllowed(string method, PathString path)
        {
            return Allowed.Any(a =>
                string.Equals(a.Method, method, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.Path, path.Value?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs for every request; only signed-in requests to the API or the hubs are checked.
        /// </summary>
        public static async Task InvokeAsync(HttpContext context, Func<Task> next)
        {
            var path = context.Request.Path;
            // StartsWithSegments matches whole segments: "/api" and "/api/x" match, "/apiary" does
            // not.
            var apiOrHub = path.StartsWithSegments("/api") || path.StartsWithSegments("/hubs");

            // Anonymous requests, non-API paths and the allowed calls pass on without any session
            // lookup.
            if (context.User.Identity?.IsAuthenticated == true
                && apiOrHub
                && !IsAllowed(context.Request.Method, path))
            {
                // The name identifier claim carries the account's login.
                var account = context.User.FindFirstValue(ClaimTypes.NameIdentifier);

                if (!string.IsNullOrEmpty(account))
                {
                    var state = await SessionBinding.GetStateAsync(context.RequestServices, account, context.RequestAborted);

                    if (SeedCredentials.IsSeedPassword(state.PasswordHash))
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        // no-store keeps caches from replaying this 403 after the password has
                        // been changed.
                        context.Response.Headers.CacheControl = "no-store";
                        await context.Response.WriteAsJsonAsync(
                            new { message = Message, code = Code },
                            context.RequestAborted);
                        // Returning without calling next ends the request here.
                        return;
                    }
                }
            }

            await next();
        }
    }
}
