using SelriTo.Core.HelpCenter;
using Microsoft.AspNetCore.Http;

namespace SelriTo.Web.HelpCenter;

/// <summary>
/// Front door for a help-center portal's <b>custom</b> domain.
///
/// When the request's <c>Host</c> header is a known portal domain, the portal's sub-site is served
/// at the <i>bare</i> origin — <c>/</c>, <c>/search</c>, <c>/sitemap.xml</c>. Every other host —
/// <c>localhost</c>, raw IPs, or an unknown host — skips straight through, as do the product's own
/// paths listed in <see cref="PassThroughPrefixes"/>.
/// </summary>
public sealed class HelpCenterHostMiddleware
{
    /// <summary>
    /// Paths that are this product's own and must never be claimed by a custom host.
    /// These reach the normal pipeline untouched.
    /// </summary>
    private static readonly string[] PassThroughPrefixes =
    {
        "/api/", "/hubs/", "/widget/", "/dashboard", "/_framework/", "/_content/",
        "/helpcenter/", "/hc/", "/chatajax", "/crossdomain", "/attachments/", "/favicon.ico"
    };

    private readonly RequestDelegate _next;

    public HelpCenterHostMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, HelpCenterState state, HelpCenterSite site)
    {
        // An empty request path has a null value and is treated as the root.
        var path = context.Request.Path.Value ?? "/";

        // Product paths are checked before the host lookup, so they work on portal domains too and
        // never cost a lookup.
        if (!IsPassThrough(path))
        {
            // Host.Host excludes the port, so portal domains match whatever port the request used.
            var portal = await state.FindByHostAsync(context.Request.Host.Host, context.RequestAborted);
            if (portal != null)
            {
                // This host IS a portal domain, so the request can't be claimed by the operator app;
                // an unpublished portal answers a bare 404.
                if (!portal.Published)
                {
                    await HelpCenterSite.WriteBareNotFoundAsync(context);
                    return;
                }

                // Empty locale segment: the URL already carries it (`/en-US/...`), and the portal has
                // no path prefix on its own host.
                await site.HandleAsync(context, portal, locale: "", path);
                return;
            }
        }

        await _next(context);
    }

    public static bool IsPassThrough(string path) =>
        PassThroughPrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(path + "/", p, StringComparison.OrdinalIgnoreCase));
}
