using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SelriTo.Core.AI;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Portal.LiveSupport;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using System.Security.Claims;

namespace SelriTo.Web.Controllers;

/// <summary>
/// "Finish setup" checklist – the first screen a freshly installed operator
/// sees.  Built from real state (changed password, an agent besides them,
/// widget settings, brand-like settings, a seen install…) rather than ticks
/// stored in a wizard, so it cannot go stale.
///
/// It is an info card, not a gate: it is dismissible, and dismissal is kept
/// as a setting and recorded in the audit log.
///
/// Admin-only: every item is an admin task, and hiding a non-admin's Dashboard
/// is pointless when the card is only an invitation.
/// </summary>
[ApiController]
[Route("api/v1/onboarding")]
[Authorize(Roles = "Admin")]
public class OnboardingController : ControllerBase
{
    /// <summary>
    /// AppSettings key for the checklist's dismissal.
    /// </summary>
    public const string DismissedSetting = "Onboarding.Dismissed";

    /// <summary>
    /// Prefix a visitor's name must start with to be traceable as a test
    /// chat.  This is the only link between a test chat and the checklist.
    /// </summary>
    public const string TestVisitorPrefix = "Test visitor";

    private readonly ISettingsRepository _settings;
    private readonly IUserRepository _users;
    private readonly ISessionRepository _sessions;
    private readonly IMissChatRepository _missed;
    private readonly IChannelRepository _channels;
    private readonly IHelpCenterRepository _helpCenter;
    private readonly ChatPortalService _portal;
    private readonly AuditLogService _audit;
    private readonly IServiceProvider _services;

    public OnboardingController(
        ISettingsRepository settings,
        IUserRepository users,
        ISessionRepository sessions,
        IMissChatRepository missed,
        IChannelRepository channels,
        IHelpCenterRepository helpCenter,
        ChatPortalService portal,
        AuditLogService audit,
        IServiceProvider services)
    {
        _settings = settings;
        _users = users;
        _sessions = sessions;
        _missed = missed;
        _channels = channels;
        _helpCenter = helpCenter;
        _portal = portal;
        _audit = audit;
        _services = services;
    }

    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] string? testName, CancellationToken ct)
    {
        // Settings are read once per request; Setting() treats a missing, empty or whitespace-only
        // value as unset, so a key that was cleared to blank counts as not done.
        var settings = await _settings.GetAllSettingsAsync(ct);
        string? Setting(string key)
            => settings.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

        // With no name claim, me is empty, mine stays null and the password item can never be
        // done; every user then counts as "other".
        var me = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty;

        var users = await _users.GetAllSampleUsersAsync(ct);
        var mine = users.FirstOrDefault(u => string.Equals(u.LoginName, me, StringComparison.OrdinalIgnoreCase));
        // The caller is left out of this list because their own password is the item's done flag;
        // the list only feeds the detail line naming everyone else still on a seed password.
        var othersOnDemoPassword = users
            .Where(u => !string.Equals(u.LoginName, me, StringComparison.OrdinalIgnoreCase)
                        && SeedCredentials.IsSeedPassword(u.Password))
            .Select(u => u.LoginName)
            .ToList();
        // An agent counts as real only once off the seed password, so seeded demo accounts never
        // tick "Add an agent".
        var realAgents = users.Count(u => !string.Equals(u.LoginName, me, StringComparison.OrdinalIgnoreCase)
                                          && !SeedCredentials.IsSeedPassword(u.Password));

        // Only the latest 200 web sessions and 50 missed chats are checked, so an install or test
        // chat older than those windows no longer counts.
        var webChats = await _sessions.GetRecentWebSessionsAsync(200, ct);
        var missed = await _missed.GetRecentAsync(50, ct);
        var waiting = _portal.AgentChannel.GetAllCustomers();

        // A chat only reaches a visitor from the host the widget runs on, so
        // any page URL that is not the Operator's own host is proof the
        // snippet is live somewhere.
        var ownHost = Request.Host.Value ?? string.Empty;
        // The first external host found wins, in order: web sessions, then missed chats, then
        // waiting customers; null means the widget has not been seen off-site.
        var installedOn = webChats.Select(s => s.PageUrl)
            .Concat(missed.Select(m => m.PageUrl))
            .Concat(waiting.Select(w => w.Url))
            .Select(u => ExternalHost(u, ownHost))
            .FirstOrDefault(h => h != null);

        var inboxes = await _channels.GetInboxesAsync(ct);
        var portals = await _helpCenter.GetPortalsAsync(ct);

        // ── AI assistant: configured or used ──────────────────────────────
        var chatbot = _services.GetService<ChatbotConfig>();
        // The copilot repository and chatbot config are optional services; when the repository is
        // absent, usage is empty and only the chatbot flags can make AI done.
        var copilot = _services.GetService<IAiCopilotRepository>();
        var usage = copilot != null
            ? await copilot.GetUsageAsync(DateTime.UtcNow.Date.AddDays(-30), DateTime.UtcNow.Date, ct)
            : Array.Empty<AiUsageDaily>();
        // The chatbot must be enabled both overall and in the widget; usage counts only if some
        // day had more calls than failures, e.g. 3 calls with 3 failures does not count.
        var aiDone = (chatbot is { Enabled: true, WidgetEnabled: true })
                     || usage.Any(u => u.Calls > u.Failures);

        // ── Test chat, traced back to its visitor name ────────────────────
        object? testResult = null;
        // The name is matched only when it starts with the exact-case prefix and is at most 60
        // characters after trimming; otherwise testResult stays null rather than reporting not
        // found.
        var name = testName?.Trim();
        if (!string.IsNullOrEmpty(name)
            && name.StartsWith(TestVisitorPrefix, StringComparison.Ordinal)
            && name.Length <= 60)
        {
            // Matching is exact and case-sensitive against the display name; an open conversation
            // wins over a waiting entry, which wins over a missed one.
            var session = webChats.FirstOrDefault(s => s.DisplayName == name);
            var wait = waiting.FirstOrDefault(w => w.DisplayName == name);
            var miss = missed.FirstOrDefault(m => m.DisplayName == name);
            testResult = session != null
                ? new { found = true, status = "conversation", sessionId = (int?)session.SessionId }
                : wait != null
                    ? new { found = true, status = "waiting", sessionId = (int?)null }
                    : miss != null
                        ? new { found = true, status = "offline", sessionId = (int?)null }
                        : new { found = false, status = (string?)null, sessionId = (int?)null };
        }

        // The order of this list is the order of rows on the card; the key of each row is what the
        // dashboard reads, so keys should not change.
        var items = new List<object>
        {
            Item("password", "Change the demo password",
                done: mine is not null && !SeedCredentials.IsSeedPassword(mine.Password),
                optional: false,
                detail: othersOnDemoPassword.Count == 0
                    ? null
                    : "Still on a demo password: " + string.Join(", ", othersOnDemoPassword) + ".",
                href: "agents", linkText: "Agents"),

            Item("company", "Set your company name and support email",
                done: Setting("SiteName") != null && Setting("SupportEmail") != null,
                optional: false,
                detail: "Shown in transcripts and used as the reply-to address.",
                href: "settings", linkText: "Settings"),

            Item("agent", "Add an agent",
                done: realAgents > 0,
                optional: false,
                detail: "Anyone else who answers chats, with their own password.",
                href: "agents", linkText: "Agents"),

            Item("widget_customise", "Customise the chat widget",
                done: WidgetAppearanceSettings.Any(k => Setting(k) != null),
                optional: false,
                detail: "Colour, position and greeting.",
                href: "widget-builder", linkText: "Widget builder"),

            Item("widget_install", "Install the widget on your website",
                done: installedOn != null,
                optional: false,
                detail: installedOn != null
                    ? "Seen on " + installedOn + "."
                    : "Paste the snippet before </body>; this turns green when a chat comes from your site.",
                href: null, linkText: null),

            Item("test_chat", "Send a test chat",
                done: webChats.Count > 0 || missed.Count > 0 || waiting.Length > 0,
                optional: false,
                detail: "Opens the widget test page as a visitor; set yourself online in Live Chat to answer it.",
                href: null, linkText: null),

            Item("business_hours", "Set your business hours",
                done: Setting("Widget.OperatingHours") != null
                      || inboxes.Any(i => !string.IsNullOrWhiteSpace(i.BusinessHoursJson)),
                optional: false,
                detail: "Customers who write while you are closed can get an automatic away reply.",
                href: "settings#operating-hours", linkText: "Operating hours"),

            Item("channel", "Connect a channel",
                done: inboxes.Count > 0,
                optional: true,
                detail: "Email, WhatsApp, Telegram, SMS, Messenger and more, answered from Conversations.",
                href: "inboxes", linkText: "Inboxes"),

            Item("help_center", "Create a help center",
                done: portals.Count > 0,
                optional: true,
                detail: "Public help articles, searchable from the widget.",
                href: "help-center", linkText: "Help center"),

            Item("ai", "Set up AI",
                done: aiDone,
                optional: true,
                detail: "An AI assistant for visitors and a copilot for agents (Premium).",
                href: "ai-copilot", linkText: "AI copilot"),
        };

        // Dismissed is true only for a stored value of "true" in any case; anything else,
        // including unset, shows the card.
        return Ok(new
        {
            dismissed = string.Equals(Setting(DismissedSetting), "true", StringComparison.OrdinalIgnoreCase),
            items,
            testNamePrefix = TestVisitorPrefix,
            testResult,
        });
    }

    /// <summary>Appearance keys that count as "customised" once any is overridden.</summary>
    private static readonly string[] WidgetAppearanceSettings =
    {
        "Widget.PrimaryColor", "Widget.Greeting", "Widget.Position", "Widget.OfflineMessage"
    };

    /// <summary>One checklist row, in the shape the dashboard reads.</summary>
    private static object Item(string key, string title, bool done, bool optional, string? detail, string? href, string? linkText)
        => new { key, title, done, optional, detail, href, linkText };

    /// <summary>
    /// The host part of a page URL that is not the Operator's own, or null
    /// when it is not one – the test for "a visitor's browser reached my
    /// widget from my own site".
    /// </summary>
    public static string? ExternalHost(string? pageUrl, string ownHost)
    {
        // Relative or unparsable URLs give null, so they never count as an outside install.
        if (string.IsNullOrWhiteSpace(pageUrl) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Non-web schemes such as file or about are not evidence of a hosted page.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // A non-default port is kept, e.g. "shop.test:8080", and compared to Request.Host, which
        // also carries a port when one is used.
        var host = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
        // The bare host is also compared, so a page on the Operator's own host under a different
        // port is still treated as its own.
        if (string.Equals(host, ownHost, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, ownHost, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return host;
    }

    public sealed record DismissRequest(bool Dismissed);

    [HttpPut("dismissed")]
    public async Task<IActionResult> SetDismissed([FromBody] DismissRequest request, CancellationToken ct)
    {
        // A missing or null body is taken as a request to dismiss.
        var dismissed = request?.Dismissed ?? true;
        // The value is saved before the audit entry, so a failing audit write still leaves the new
        // state stored.
        await _settings.SaveSettingAsync(DismissedSetting, dismissed ? "true" : "false", ct);
        await _audit.RecordAsync(HttpContext, "onboarding.dismissed", target: null,
            dismissed ? "hidden" : "shown", ct);
        return Ok(new { dismissed });
    }
}
