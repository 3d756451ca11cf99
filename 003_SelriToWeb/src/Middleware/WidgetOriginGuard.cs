namespace SelriTo.Web.Middleware;

using System.Linq;
using System.Threading.Tasks;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Http;

/// <summary>
/// Gates the widget-called API paths (<c>/api/v1/widget/*</c>, the widget chatbot
/// conversation, handoff and actions, the public department list, chat file upload) and the
/// legacy chat transport (<c>/chatajax*</c>, <c>crossdomain</c>, <c>/customerwait</c>) by the
/// request <c>Origin</c>/<c>Referer</c> against the configured allowed-domains lists
/// (<see cref="WidgetOrigins"/>). With no global list and no selected site the request passes
/// untouched. A refusal is 403: a plain-text <c>REJECT:</c> body on the legacy transport,
/// otherwise JSON <c>{"error":"origin_not_allowed"}</c>.
/// </summary>
public sealed class WidgetOriginGuard(RequestDelegate next, ILogger<WidgetOriginGuard> logger)
{
    /// <summary>True for the widget-called v1 routes and the legacy chat transport.</summary>
    public static bool IsWidgetPath(string path, string method)
    {
        // A null or empty path is never gated.
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
        if (path.StartsWith("/api/v1/widget/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (path.StartsWith("/api/v1/chatbot/actions/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (path.Equals("/api/v1/chatbot/widget", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/v1/chatbot/handoff", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/v1/departments/public", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The chat upload path is gated only for POST and OPTIONS. Other verbs fall through to the
        // legacy check, which this path never matches.
        if (path.Equals("/api/v1/attachments/chat", StringComparison.OrdinalIgnoreCase))
        {
            // Only uploads (POST) and their preflight are gated; other verbs are not.
            if (HttpMethods.IsPost(method) || HttpMethods.IsOptions(method))
            {
                return true;
            }
        }
        // Legacy chat transport.
        return IsLegacyPath(path);
    }

    /// <summary>Legacy transport paths (ChatAjax, crossdomain, customerwait).</summary>
    public static bool IsLegacyPath(string path) =>
        path.Contains("/chatajax", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith("/ChatAjax.ashx", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith("/ChatAjax2.aspx", StringComparison.OrdinalIgnoreCase)
        || path.Contains("crossdomain", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith("/customerwait", StringComparison.OrdinalIgnoreCase);

    public async Task InvokeAsync(HttpContext context, WidgetOriginPolicy policy)
    {
        var path = context.Request.Path.Value;

        if (!IsWidgetPath(path, context.Request.Method))
        {
            await next(context);
            return;
        }

        // Global allowed-domains list and, when siteId names a registered site, that site.
        // Neither configured: pass through untouched.
        var entries = await policy.GetAsync(context.RequestAborted);
        // The site directory is optional. Without it, siteId is ignored and no site origins are
        // merged into the global list.
        var directory = context.RequestServices.GetService<WidgetSiteDirectory>();
        // A missing siteId reads as an empty string, so no site lookup happens.
        var siteId = context.Request.Query["siteId"].ToString();
        var site = directory is not null && siteId.Length > 0
            ? await directory.FindAsync(siteId, context.RequestAborted)
            : null;
        if (entries.Count == 0 && site is null)
        {
            await next(context);
            return;
        }

        var request = context.Request;
        var self = $"{request.Scheme}://{request.Host}";
        var origin = request.Headers.Origin.ToString();
        var referer = request.Headers.Referer.ToString();

        // A configured global list is extended with every registered site's origins.
        if (entries.Count > 0 && directory is not null)
        {
            // Site origins are merged only into a non-empty global list. With no global list, the
            // global decision runs on the empty list as returned.
            entries = WidgetSites.WithSiteOrigins(entries, await directory.GetAllAsync(context.RequestAborted));
        }

        // The global list decides first; when it allows and a site is selected,
        // that site's own list must allow as well.
        var verdict = WidgetOrigins.Decide(entries, origin, referer, self);
        var siteRefusal = false;
        // A site check runs only after the global list allows. So a global refusal always gets the
        // generic message, never the site one.
        if (verdict == WidgetOrigins.Verdict.Allowed && site is not null)
        {
            verdict = WidgetSites.DecideForSite(site, origin, referer, self);
            siteRefusal = verdict == WidgetOrigins.Verdict.Refused;
        }

        // Any verdict other than Allowed is refused.
        if (verdict == WidgetOrigins.Verdict.Allowed)
        {
            await next(context);
            return;
        }

        // Log the refused target only.
        logger.LogInformation(
            "Widget call from a site not on the allowed-domains list{Site} refused: {Origin} {Path}",
            siteRefusal ? $" of widget site {site!.SiteKey}" : "",
            SafeUrl.ForAuditTarget(!string.IsNullOrEmpty(origin) ? origin : referer, 120),
            path);

        var response = context.Response;
        response.StatusCode = StatusCodes.Status403Forbidden;
        // This header lets the embedding page's script read the 403 body; without it the browser
        // hides the response.
        response.Headers.AccessControlAllowOrigin = "*";
        response.Headers.CacheControl = "no-store";
        response.Headers.XContentTypeOptions = "nosniff";

        if (IsLegacyPath(path))
        {
            // Same REJECT prefix the embed already parses.
            response.ContentType = "text/plain; charset=utf-8";
            await response.WriteAsync("REJECT:This website is not allowed to use this chat widget.");
            return;
        }

        response.ContentType = "application/json; charset=utf-8";
        // The JSON is built by concatenating fixed strings. Any quote or backslash added to these
        // messages must be escaped.
        await response.WriteAsync(
            "{\"error\":\"origin_not_allowed\",\"message\":\""
            + (siteRefusal
                ? "This website is not allowed to use this chat widget site."
                  + " The site owner can add it under Sites > Allowed domains."
                : "This website is not allowed to use this chat widget."
                  + " The site owner can add it under Widget Builder > Allowed domains.")
            + "\"}");
    }
}
