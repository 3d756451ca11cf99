using System.Text.RegularExpressions;
using SelriTo.Web.Util;

namespace SelriTo.Web.Middleware;

/// <summary>
/// API surface rate limiter. Applies to widget endpoints and other public
/// endpoints. Sits after <see cref="WidgetOriginGuard"/> in the pipeline:
/// the origin allow-list rejects foreign origins; the rate limit caps abuse
/// from a single IP.
///
/// Per-endpoint sliding-window buckets via <see cref="SlidingWindowRateLimiter"/>,
/// for example:
/// <list type="bullet">
///   <item>/api/v1/widget/feedback        — 10/min</item>
///   <item>/api/v1/widget/articles        — 30/min</item>
///   <item>/api/v1/widget/offline-message — 10/min</item>
///   <item>/api/v1/widget/email           — 10/min</item>
/// </list>
/// Returns HTTP 429 with a JSON error and a Retry-After header on overflow,
/// and HTTP 403 for a blocked IP.
/// </summary>
public class WidgetRateLimitMiddleware
{
    // Length of each sliding window.
    private const int WindowSeconds = 60;

    /// <summary>
    /// Bucket cap for each endpoint's sliding window.
    /// Prevents attacker-controlled IP spray from inflating process memory.
    /// </summary>
    private const int MaxBucketSizePerRule = 10_000;

    /// <summary>
    /// Per-endpoint budget, reported path and its sliding-window limiter.
    /// </summary>
    private sealed record Rule(int Budget, string Path, SlidingWindowRateLimiter Limiter);

    /// <summary>
    /// Rules match by case-insensitive StartsWith, first hit wins. No key is a prefix of another,
    /// so table order never decides the rule; keep it that way when adding keys. Keys without a
    /// trailing slash also match longer paths, e.g. "/api/v1/survey" covers "/api/v1/surveys".
    /// </summary>
    private static readonly Dictionary<string, Rule> Rules = new()
    {
        // Widget endpoints.
        ["/api/v1/widget/status"]           = CreateRule(60,  "/api/v1/widget/status"),
        ["/api/v1/widget/triggers"]         = CreateRule(30,  "/api/v1/widget/triggers"),
        ["/api/v1/widget/campaigns"]        = CreateRule(60,  "/api/v1/widget/campaigns"),
        ["/api/v1/widget/events"]           = CreateRule(60,  "/api/v1/widget/events"),
        ["/api/v1/widget/offline-message"]  = CreateRule(10,  "/api/v1/widget/offline-message"),
        ["/api/v1/widget/feedback"]         = CreateRule(10,  "/api/v1/widget/feedback"),
        ["/api/v1/widget/articles"]         = CreateRule(30,  "/api/v1/widget/articles"),
        // Department picker, fetched on every widget open.
        ["/api/v1/departments/public"]      = CreateRule(30,  "/api/v1/departments/public"),

        // Chatbot escalation handoff to operators.
        ["/api/v1/chatbot/handoff"]         = CreateRule(10,  "/api/v1/chatbot/handoff"),

        // Widget chatbot conversation; tight enough to blunt LLM cost abuse.
        ["/api/v1/chatbot/widget"]          = CreateRule(20,  "/api/v1/chatbot/widget"),

        // Thumbs-up / thumbs-down on a chatbot reply.
        ["/api/v1/chatbot/feedback"]        = CreateRule(20,  "/api/v1/chatbot/feedback"),
        ["/api/v1/widget/flow"]             = CreateRule(60,  "/api/v1/widget/flow"),
        ["/api/v1/chatbot/actions"]         = CreateRule(60,  "/api/v1/chatbot/actions"),

        // Chat file upload.
        ["/api/v1/attachments/chat"]        = CreateRule(20,  "/api/v1/attachments/chat"),

        // Interactive widget conversation calls and email forms.
        ["/api/v1/widget/conversation"]     = CreateRule(120, "/api/v1/widget/conversation"),
        ["/api/v1/widget/email"]            = CreateRule(10,  "/api/v1/widget/email"),

        // Anonymous one-click unsubscribe; caps token guessing.
        ["/api/v1/email-optout"]            = CreateRule(30,  "/api/v1/email-optout"),

        // Anonymous, token-authenticated survey responses.
        ["/api/v1/survey"]                  = CreateRule(20,  "/api/v1/survey"),

        // Inbound bot and channel webhooks; generous, but bounded.
        ["/api/v1/bot/"] = CreateRule(600, "/api/v1/bot/"),

        ["/api/v1/channels/"] = CreateRule(600, "/api/v1/channels/"),

        ["/api/v1/integrations/slack/events"] = CreateRule(600, "/api/v1/integrations/slack/events"),

        ["/api/v1/email/inbound"] = CreateRule(600, "/api/v1/email/inbound"),

        // OIDC + SAML single sign-on: public pre-auth surfaces, per-IP budget.
        ["/api/v1/sso/oidc/start"]          = CreateRule(60, "/api/v1/sso/oidc/start"),
        ["/api/v1/sso/oidc/callback"]       = CreateRule(60, "/api/v1/sso/oidc/callback"),
        ["/api/v1/sso/saml/start"]          = CreateRule(60, "/api/v1/sso/saml/start"),
        ["/api/v1/sso/saml/acs"]            = CreateRule(60, "/api/v1/sso/saml/acs"),
        ["/api/v1/sso/saml/finish"]         = CreateRule(60, "/api/v1/sso/saml/finish"),
        // Code-exchange endpoint, same ceiling as the other SSO surfaces.
        ["/api/v1/sso/exchange"]            = CreateRule(60, "/api/v1/sso/exchange"),
    };

    /// <summary>
    /// The budget counts calls per client IP per WindowSeconds, e.g. 10 allows ten calls in any
    /// 60-second span. MaxBucketSizePerRule bounds how many entries one limiter keeps.
    /// </summary>
    private static Rule CreateRule(int budget, string path)
        => new(budget, path, new SlidingWindowRateLimiter(budget, TimeSpan.FromSeconds(WindowSeconds), MaxBucketSizePerRule));

    /// <summary>
    /// The rule path a request path falls under, or null when it has no rule.
    /// </summary>
    public static string? RuleFor(string? path) =>
        TryMatchRule(path, out var rule) ? rule.Path : null;

    /// <summary>Per-inbox voice webhooks (<c>/api/v1/voice/{inboxId}/...</c>), matched
    /// ahead of the prefix table.</summary>
    private static readonly Regex VoiceWebhookPath =
        new(@"^/api/v1/voice/\d+/", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// One limiter serves every inbox id, so all voice webhooks from an IP share one 600/min
    /// budget. The regex needs digits then a slash. "/api/v1/voice/abc/" has no rule and goes
    /// through unlimited.
    /// </summary>
    private static readonly Rule VoiceWebhookRule = CreateRule(budget: 600, path: "/api/v1/voice/{inboxId}/");

    /// <summary>Resolves the inbound request path to its rate-limit rule.</summary>
    private static bool TryMatchRule(string? path, out Rule rule)
    {
        // Only meaningful when the method returns true.
        rule = default!;
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        if (VoiceWebhookPath.IsMatch(path))
        {
            rule = VoiceWebhookRule;
            return true;
        }

        foreach (var pair in Rules)
        {
            if (path.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
            {
                rule = pair.Value;
                return true;
            }
        }

        return false;
    }

    private readonly RequestDelegate _next;
    private readonly ILogger<WidgetRateLimitMiddleware> _logger;

    public WidgetRateLimitMiddleware(RequestDelegate next, ILogger<WidgetRateLimitMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!TryMatchRule(context.Request.Path.Value, out var rule))
        {
            await _next(context);
            return;
        }

        var ip = ResolveClientIp(context);
        // Without a resolvable IP, neither the block list nor the limiter applies.
        if (string.IsNullOrEmpty(ip))
        {
            // Skip when we cannot identify the caller.
            await _next(context);
            return;
        }

        // Persistent block list, checked before the rate-limit bucket. No
        // Retry-After: there is nothing to retry until an operator clears the entry.
        if (await IpBlockList.IsBlockedAsync(context.RequestServices, ip))
        {
            _logger.LogWarning(
                "Blocked IP {Ip} rejected on {Rule}", ip, rule.Path);
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            ApplyNoStoreNosniffHeaders(context.Response);
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync("{\"error\":\"Blocked.\"}");
            return;
        }

        if (rule.Limiter.IsLimited(ip))
        {
            _logger.LogWarning(
                "Rate-limit hit for {Ip} on {Rule} in {Window}s",
                ip, rule.Path, WindowSeconds);

            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            // Always the full window length, not the time until the oldest call leaves the window.
            context.Response.Headers["Retry-After"] = WindowSeconds.ToString();
            ApplyNoStoreNosniffHeaders(context.Response);
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync($"{{\"error\":\"Rate limit exceeded. Try again in {WindowSeconds}s.\"}}");
            return;
        }

        await _next(context);
    }

    /// <summary>
    /// Used only on the 403 and 429 replies, so intermediaries and browsers do not cache a refusal.
    /// </summary>
    private static void ApplyNoStoreNosniffHeaders(HttpResponse response)
    {
        response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        response.Headers.Pragma = "no-cache";
        response.Headers.Expires = "0";
        response.Headers.XContentTypeOptions = "nosniff";
    }

    private static string? ResolveClientIp(HttpContext context)
    {
        // May return null or empty; the caller then skips limiting.
        return ClientIp.GetOrNull(context);
    }
}
