using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using SelriTo.Core.AI;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Infrastructure.Email;
using SelriTo.Web.BotFlows;
using SelriTo.Web.HelpCenter;
using SelriTo.Web.Services;
using SelriTo.Web.Util;

namespace SelriTo.Web.Controllers;

[ApiController]
[Route("api/v1/[controller]")]
[AllowAnonymous]
[EnableCors("Widget")]
public class WidgetController : ControllerBase
{
    private const int MaxOfflineMessagesPerMinute = 10;
    private const int MaxOfflineMessageThrottleKeys = 1000;
    /// <summary>
    /// 86400 seconds is one day. Trigger dwell times are clamped to 0..86400 and at most 100
    /// triggers are returned.
    /// </summary>
    private const int MaxTriggerDwellSeconds = 86400;
    private const int MaxPublicTriggers = 100;
    private const int MaxDepartmentNameLength = 50;
    private const int MaxPublicOfflineMessageLength = 500;
    private const int MaxOfflineMessageLength = 4000;

    public record OfflineMessageRequest(
        string Name,
        string Message,
        string? Email = null,
        string? Department = null,
        string? Url = null,
        string? PageTitle = null,
        string? Referrer = null,
        string? Culture = null,
        string? Browser = null,
        string? Platform = null);

    /// <summary>Visitor feedback after chat ends — updates the session's rating.</summary>
    public record FeedbackRequest(string VisitorId, int Rating, string? Comment = null);

    private readonly ChatPortalService _portalService;
    private readonly ILicenseService _license;
    private readonly IDepartmentRepository _departments;
    private readonly IMissChatRepository _missChats;
    private readonly IChatTriggerRepository _triggers;
    private readonly ISettingsRepository _settings;
    private readonly ISessionRepository _sessions;
    private readonly ChatbotConfig _chatbotConfig;
    private readonly ChatApiNotificationService? _notifier;                 // optional: offline-message webhook
    private readonly TranscriptEmailService? _mailer;                        // optional: offline-message owner email
    private readonly Microsoft.Extensions.Logging.ILogger<WidgetController>? _logger; // optional: swallowed notify/email failures
    private readonly IFeatureGate _gate;                                     // optional: paid-feature checks
    private readonly HelpCenterState? _helpCenter;                            // optional: only present when the DB + docs path are configured
    private readonly AgentBotService? _bots;                                 // optional: the per-department bot the widget picks up

    /// <summary>
    /// This limiter is static because controllers are created per request. It allows 10 messages
    /// per minute per client IP and tracks at most 1000 IP keys.
    /// </summary>
    private static readonly SlidingWindowRateLimiter OfflineMessageLimiter =
        new(MaxOfflineMessagesPerMinute, TimeSpan.FromMinutes(1), MaxOfflineMessageThrottleKeys);

    /// <summary>
    /// Dependencies after sessions default to null. Every use of them below checks for null or
    /// falls back.
    /// </summary>
    public WidgetController(
        ChatPortalService portalService,
        IDepartmentRepository departments,
        IMissChatRepository missChats,
        IChatTriggerRepository triggers,
        ISettingsRepository settings,
        ISessionRepository sessions,
        ChatbotConfig? chatbotConfig = null,
        ILicenseService? license = null,
        ChatApiNotificationService? notifier = null,
        TranscriptEmailService? mailer = null,
        Microsoft.Extensions.Logging.ILogger<WidgetController>? logger = null,
        IFeatureGate? gate = null,   // new dependencies optional: DI resolves, manual `new` in tests keeps working
        HelpCenterState? helpCenter = null,
        AgentBotService? bots = null)
    {
        _bots = bots;
        _gate = gate!; // nullable intentionally — tests construct without a gate
        _helpCenter = helpCenter;
        _notifier = notifier;
        _mailer = mailer;
        _logger = logger;
        _license = license!;
        _portalService = portalService;
        _departments = departments;
        _missChats = missChats;
        _triggers = triggers;
        _settings = settings;
        _sessions = sessions;
        _chatbotConfig = chatbotConfig!;
    }

    /// <summary>
    /// Proactive-chat triggers the site's script fires on page load.
    /// </summary>
    [HttpGet("triggers")]
    public async Task<IActionResult> GetTriggers(CancellationToken ct, [FromQuery] string? url = null, [FromQuery] string? referrer = null,
        [FromQuery] string? lang = null, [FromQuery] int visits = 0)
    {
        ApplyNoStoreHeaders(Response);
        // Page-context filters only apply when the page sent some context.
        var all = await _triggers.GetEnabledAsync(ct);
        // Without any page context, every enabled trigger is returned unfiltered.
        var matched = all;
        var hasContext = !string.IsNullOrWhiteSpace(url) || !string.IsNullOrWhiteSpace(referrer) ||
                         !string.IsNullOrWhiteSpace(lang) || visits > 0;
        if (hasContext)
        {
            var ctx = new SelriTo.Web.Util.TriggerMatch.VisitorContext(url, referrer, lang, visits);
            // The filtered sequence is materialized once, before the public cap is applied.
            matched = SelriTo.Web.Util.TriggerMatch.Filter(matched, ctx).ToList();
        }
        // Defensive caps on this public unauthenticated surface.
        return Ok(matched.Take(MaxPublicTriggers).Select(t => new
        {
            id = t.TriggerId, name = t.Name,
            dwellSeconds = Math.Clamp(t.DwellSeconds, 0, MaxTriggerDwellSeconds),
            url = t.UrlMatch, referrer = t.ReferrerMatch, language = t.LanguageMatch,
            visits = t.MinVisitCount, message = t.Message, department = t.Department
        }));
    }

    /// <summary>
    /// Aggregate system status consumed by the widget's JS on each page.
    ///
    /// Computed on the server so operating hours and capacity changes propagate
    /// without a widget redeploy.
    /// </summary>
    [HttpGet("status")]
    public async Task<IActionResult> GetStatus([FromQuery] string? page, [FromQuery] string? department, CancellationToken ct, [FromQuery] string? siteId = null)
    {
        ApplyNoStoreHeaders(Response);

        // With a siteId this site's own look replaces the global look.
        var siteLook = await ResolveSiteLookAsync(siteId, ct);
        // A per-site department wins for a site-scoped request that names none itself.
        if (siteLook is { } sl && string.IsNullOrWhiteSpace(department) && sl.Site.DepartmentId is { } siteDept)
            department = SelriTo.Web.Util.WidgetSites.RoutedDepartment(department, sl.Site,
                await _departments.GetAllAsync(ct));
        // The look is null whenever no site resolved, and every look-dependent field then falls
        // back to global settings.
        var look = siteLook?.Look;

        var agentChannel = _portalService.AgentChannel;
        // With no agent channel there are no online agents, so availableAgents is 0 and online is
        // false.
        var onlineUsers = agentChannel?.GetAllUsers()
                              .Where(u => !u.AppearOffline && u.OnlineStatus != "OFFLINE")
                              .ToArray()
                          ?? Array.Empty<SelriTo.Core.Portal.ChatPlaceUser>();
        int onlineAgents = onlineUsers.Length;

        int maxSessions = await LoadMaxSessionsAsync(ct);

        // Per-agent capacity: who has a free slot, and how many.
        var ownCapacity = SelriTo.Core.Automation.AgentCapacity
            .ForTier(SelriTo.Core.Automation.AgentCapacity.Parse(await _settings.LoadSettingAsync("Agents.Capacity", ct)),
                     _gate?.IsEnabled(PaidFeature.AgentOverrides) ?? false);
        // Active sessions are counted only when some cap can apply. With no global cap and no
        // per-agent capacity, the map stays empty and every online agent counts as available.
        var activeByAgent = (maxSessions > 0 || ownCapacity.Count > 0) && agentChannel != null
            ? agentChannel.GetAllCustomers()
                         .Where(c => c.Status == "GOSERVICE" || c.Status == "SERVICE")
                         .Where(c => !string.IsNullOrWhiteSpace(c.RoutingAgentId))
                         .GroupBy(c => c.RoutingAgentId!, StringComparer.OrdinalIgnoreCase)
                         .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int availableAgents = onlineUsers.Count(u =>
        {
            int cap = SelriTo.Core.Automation.AgentCapacity.Effective(u.Identity.UniqueId, ownCapacity, maxSessions);
            // A cap of zero or less means unlimited. An agent with no GOSERVICE or SERVICE
            // customers is always available.
            return cap <= 0 || !activeByAgent.TryGetValue(u.Identity.UniqueId, out var active) || active < cap;
        });

        string? operatingHoursSetting = await _settings.LoadSettingAsync("Widget.OperatingHours", ct);
        var isWithinOperatingHours = IsWithinOperatingHours(operatingHoursSetting, DateTime.UtcNow);
        var visitorTrackingSetting = await _settings.LoadSettingAsync("VisitorTracking.Enabled", ct);
        var visitorTracking = VisitorTracking.IsEnabled(visitorTrackingSetting);
        // Without a license service the license check does not withhold the bot.
        var botEnabled = WidgetChatbot.IsWidgetBotAvailable(
            _chatbotConfig?.Enabled == true,
            _chatbotConfig?.WidgetEnabled == true,
            _chatbotConfig != null,
            _license?.GetCurrentLicense().AllowsAiChatbot ?? true);
        // The chatbot access rule on top of that global switch.
        var audienceDecision = botEnabled
            ? BotAudience.Decide(
                BotAudience.Parse(await _settings.LoadSettingAsync("Chatbot.Audience", ct)),
                isWithinOperatingHours,
                TrimOptionalTo(page, MaxPublicOfflineMessageLength),
                TrimOptionalTo(department, MaxPublicTriggers))
            : new BotAudience.Decision(false, false);
        var greetingNow = botEnabled && audienceDecision.Offer;
        // Pre-chat fields are dropped only when the site's look explicitly sets false. A null
        // value inherits the global custom-field definition.
        var preChatFields = look?.PreChatFields == false
                ? new List<SelriTo.Web.Util.CustomFields.FieldDefinition>()
                : SelriTo.Web.Util.CustomFields.ParseDefinition(
                    await _settings.LoadSettingAsync("Widget.CustomFields", ct));
        var continuity = SelriTo.Web.Util.WidgetBehaviour.ParseContinuity(
            await _settings.LoadSettingAsync("Widget.EmailContinuity", ct));
        // The bot is looked up by the department trimmed to 100 characters.
        var bot = _bots == null ? null : await _bots.WebBotForAsync(TrimOptionalTo(department, MaxPublicTriggers), ct);
        var customFields = preChatFields.Select(f => new { name = f.Name, label = f.Label, type = f.Type, required = f.Required, options = f.Options });

        var analyticsIntervalSeconds = 0;
        // The interval is read only while tracking is on; otherwise 0 is reported.
        if (visitorTracking)
        {
            var intervalSetting = await _settings.LoadSettingAsync("VisitorTracking.IntervalSeconds", ct);
            analyticsIntervalSeconds = VisitorTracking.IntervalSeconds(intervalSetting);
        }

        // Both conditions must hold, so staffed agents outside operating hours still show offline.
        var online = availableAgents > 0 & isWithinOperatingHours;
        var queueSize = _portalService.GetWaitingCustomerCount();

        var offlineMsg = TrimOptionalTo(
            look is not null ? look.OfflineMessage : await _settings.LoadSettingAsync("Widget.OfflineMessage", ct),
            MaxPublicOfflineMessageLength);
        var greetingFirst = greetingNow && audienceDecision.First;
        var greeting = _chatbotConfig is { Enabled: true, WidgetEnabled: true }
            ? TrimOptionalTo(_chatbotConfig.WidgetGreeting, MaxPublicOfflineMessageLength)
            : null;
        // A site's own footer choice wins over the global setting; a tier without white-label can't hide it.
        var poweredBy = WidgetBranding.ShowPoweredBy(
            look?.ShowPoweredBy is bool show ? (show ? "true" : "false") : await _settings.LoadSettingAsync("Widget.ShowPoweredBy", ct),
            _gate is not null && _gate.IsEnabled(PaidFeature.WhiteLabel));

        // Help center availability, gated on the installation being able to serve the site at all.
        var helpCenterOn = _helpCenter is not null
            && (await HelpCenterWidgetController.WidgetPortalAsync(_settings, _helpCenter, ct)) is not null;
        var typingPreview = SelriTo.Core.Conversations.TypingPreview.IsEnabled(
            await _settings.LoadSettingAsync("Widget.TypingPreview", ct));
        var theme = SelriTo.Web.Util.WidgetBehaviour.Theme(
            await _settings.LoadSettingAsync("Widget.Theme", ct));
        // This is null when continuity is off, so the widget gets no askAfterMinutes.
        var emailContinuity = continuity.Enabled ? new { askAfterMinutes = continuity.AskAfterMinutes } : null;
        var botMeta = bot is null ? null : new { name = bot.Name };
        // Whether this visitor is in the middle of a bot flow.
        var flows = (look?.BotFlow ?? true) ? HttpContext?.RequestServices?.GetService<BotFlowRuntime>() : null;
        var midFlow = flows != null && await flows.HasActiveFlowAsync(ct);

        return Ok(new
        {
            customFields,
            visitorTracking,
            analyticsIntervalSeconds,
            online,
            onlineAgents,
            availableAgents,
            isWithinOperatingHours,
            queueSize,
            offlineMsg,
            chatbotEnabled = greetingNow,
            greetingFirst,
            greeting,
            poweredBy,
            helpCenter = helpCenterOn,
            typingPreview,
            theme = theme,
            emailContinuity,
            bot = botMeta,
            midFlow,
            // The site's own look over the global look; null fields mean "inherit the global look".
            site = look is null ? null : new
            {
                key = siteLook.GetValueOrDefault().Site.SiteKey,
                ownLook = look.OwnLook,
                primaryColor = look.PrimaryColor,
                title = TrimOptionalTo(look.Title, 60),
                greeting = TrimOptionalTo(look.Greeting, MaxPublicOfflineMessageLength),
                position = look.Position,
                locale = look.Locale,
                requireEmail = look.RequireEmail,
                showDepartment = look.ShowDepartment
            }
        });
    }

        /// <summary>
        /// Resolves the requested site and its effective look (its own look or the global one).
        /// Returns null when no site is requested, no site directory is registered, or the key doesn't match.
        /// </summary>
        private async Task<(SelriTo.Core.Domain.WidgetSite Site, SelriTo.Web.Util.WidgetSites.Look Look)?>
            ResolveSiteLookAsync(string? siteId, CancellationToken ct)
        {
            // A siteId that does not normalize to a key skips every site lookup.
            if (SelriTo.Web.Util.WidgetSites.NormalizeKey(siteId) == null) return null;
            var directory = HttpContext?.RequestServices?
                .GetService<SelriTo.Web.Services.WidgetSiteDirectory>();
            if (directory == null) return null;
            var all = await directory.GetAllAsync(ct);
            var site = SelriTo.Web.Util.WidgetSites.Find(all, siteId);
            if (site == null) return null;
            var ownLook = SelriTo.Web.Util.WidgetSites.HasOwnLook(
                site, all, _gate?.IsEnabled(PaidFeature.MultiSite) ?? false);
            // Only these six settings are loaded. ReadGlobal sees null for any other key.
            var values = new Dictionary<string, string?>();
            foreach (var key in new[] { "Widget.PrimaryColor", "Widget.Position", "Widget.Greeting",
                                        "Widget.OfflineMessage", "Widget.RequireEmail",
                                        "Widget.ShowDepartment" })
                values[key] = await _settings.LoadSettingAsync(key, ct);
            return (site, SelriTo.Web.Util.WidgetSites.Effective(
                SelriTo.Web.Util.WidgetSites.ReadGlobal(k => values.GetValueOrDefault(k)), site, ownLook));
        }

        // Never cache this: the widget talks to many CORS origins, and a cached response
        // could be replayed to a visitor on a different origin.
        private static void ApplyNoStoreHeaders(Microsoft.AspNetCore.Http.HttpResponse response)
        {
            // These are set before validation, so error responses are not cached either.
            response.Headers.CacheControl = "no-store, no-cache, max-age=0";
            response.Headers.Pragma = "no-cache";
            response.Headers.Expires = "0";
            response.Headers.XContentTypeOptions = "nosniff";
        }

        private async Task<int> LoadMaxSessionsAsync(CancellationToken ct)
        {
            var setting = await _settings.LoadSettingAsync("MaxSessions", ct);
            // A negative or non-numeric setting becomes 0. Zero is treated as no global session
            // cap.
            return int.TryParse(setting, out var max) ? Math.Max(0, max) : 0;
        }

        /// <summary>Operating-hours evaluator for the widget status. An unset or malformed schedule counts as open.</summary>
        public static bool IsWithinOperatingHours(string? scheduleJson, DateTime nowUtc)
        {
            if (string.IsNullOrWhiteSpace(scheduleJson)) return true; // not configured, so always online

            try
            {
                using var doc = JsonDocument.Parse(scheduleJson);
                var root = doc.RootElement;

                int tzOffsetMin = 0;
                // A number that does not fit in an int makes GetInt32 throw, and the catch then
                // reports the schedule as open.
                if (root.TryGetProperty("timezoneOffsetMinutes", out var tz) && tz.ValueKind == JsonValueKind.Number)
                    tzOffsetMin = tz.GetInt32();

                var timezoneId = root.TryGetProperty("timezoneId", out var tzid) && tzid.ValueKind == JsonValueKind.String
                    ? tzid.GetString()
                    : null;

                // One resolved zone drives both the local day/time and the holiday date below.
                var local = SelriTo.Web.Util.ScheduleClock.From(timezoneId, tzOffsetMin).ToLocal(nowUtc);
                // Minutes since local midnight, 0..1439, in the zone that the offset and id
                // resolve to.
                var nowMinutes = local.Hour * 60 + local.Minute;

                // Holidays close a whole date: today's windows don't apply on a holiday, and the
                // overnight tail of yesterday's window doesn't apply when yesterday was one.
                var holidays = BusinessHours.ReadHolidays(root);
                var today = DateOnly.FromDateTime(local);
                // A window belongs to the day it starts on. With a Monday window 22:00-02:00,
                // Tuesday 01:00 (60 minutes) is open through Monday's tail check because 60 < 120.
                // It is closed if Monday is a holiday, even when Tuesday is not.
                return !holidays.Contains(today) && IsWithinWindows(root, local.DayOfWeek, nowMinutes, true)
                    || !holidays.Contains(today.AddDays(-1))
                        && IsWithinWindows(root, PreviousDay(local.DayOfWeek), nowMinutes, false);
            }
            catch
            {
                // Any parse or read failure in the schedule leaves the widget open rather than
                // offline.
                return true; // malformed JSON defaults to open
            }
        }

        private static bool TryParseTimeOfDayMinutes(string? hhmm, out int minutes)
        {
            minutes = 0;
            if (string.IsNullOrWhiteSpace(hhmm)) return false;
            var parts = hhmm.Split(':');
            if (parts.Length != 2) return false;
            // Hours run 0..23 and minutes 0..59, so "24:00" is rejected. A window ending at
            // midnight has to close at "00:00", which makes it an overnight window ending at
            // minute 0.
            if (!int.TryParse(parts[0], out var h) || h < 0 || h > 23) return false;
            if (!int.TryParse(parts[1], out var m) || m < 0 || m > 59) return false;
            minutes = h * 60 + m;
            return true;
        }

        // A window [open, close) belongs to the calendar day it starts on.
        // - For today's windows (includeSameDayStart), a same-day window counts while open..close,
        //   an overnight window (close <= open) counts from its start on.
        // - For yesterday's windows, only an overnight window's tail (before close) counts.
        private static bool IsWithinWindows(JsonElement root, DayOfWeek day, int nowMinutes, bool includeSameDayStart)
        {
            // Day properties are looked up by the lowercased enum name, for example "monday".
            // Other spellings or casings are ignored.
            var dayName = day.ToString().ToLowerInvariant();
            if (!root.TryGetProperty(dayName, out var arr) || arr.ValueKind != JsonValueKind.Array)
                return false;

            foreach (var window in arr.EnumerateArray())
            {
                if (!window.TryGetProperty("open", out var openEl) || !window.TryGetProperty("close", out var closeEl))
                    continue;
                // JsonElement.GetString throws when the value is neither a string nor null. A
                // numeric "open" or "close" therefore reaches the outer catch and the whole
                // schedule reads as open. A null value only skips this one window.
                if (!TryParseTimeOfDayMinutes(openEl.GetString(), out var open) ||
                    !TryParseTimeOfDayMinutes(closeEl.GetString(), out var close))
                    continue;
                // Overnight window: asking about today, this instant is inside from its start on;
                // asking about yesterday, it counts its tail.
                if (close <= open)
                {
                    if (!includeSameDayStart) { if (nowMinutes < close) return true; continue; }
                    if (nowMinutes >= open) return true;
                    continue;
                }
                // Only today's pass reaches here with a same-day window, because yesterday's pass
                // has already returned or continued for overnight windows. A same-day window from
                // yesterday can never match.
                if (includeSameDayStart && nowMinutes >= open && nowMinutes < close)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sunday is the lowest DayOfWeek value, so plain subtraction would fall below the enum's
        /// range. It wraps to Saturday instead.
        /// </summary>
        private static DayOfWeek PreviousDay(DayOfWeek day) =>
            day == DayOfWeek.Sunday ? DayOfWeek.Saturday : day - 1;

        /// <summary>Offline message form submit.</summary>
        [HttpPost("offline-message")]
        public async Task<IActionResult> SubmitOfflineMessage([FromBody] OfflineMessageRequest request, CancellationToken ct, [FromQuery] string? siteId = null)
        {
            // Same cache rationale as GetStatus.
            ApplyNoStoreHeaders(Response);

            if (request == null)
                return BadRequest(new { message = "Request body is required" });

            if (string.IsNullOrWhiteSpace(request.Name))
                return BadRequest(new { message = "Name is required" });
            if (string.IsNullOrWhiteSpace(request.Email))
                return BadRequest(new { message = "Email is required" });

            if (!IsValidEmail(request.Email))
                return BadRequest(new { message = "Email is invalid" });
            // Emails longer than 50 characters after trimming are rejected.
            if (request.Email.Trim().Length > MaxDepartmentNameLength)
                return BadRequest(new { message = "Email is too long" });

            // A null, empty or whitespace message normalizes to null and is rejected as missing.
            // The length check applies to the trimmed text.
            var message = NormalizeOfflineMessageText(request.Message!);
            if (message == null)
                return BadRequest(new { message = "Message is required" });
            if (message.Length > MaxOfflineMessageLength)
                return BadRequest(new { message = "Message is too long" });

            var ip = GetClientIp(Request, HttpContext);
            // The limit is checked only after the body has passed validation, and before any
            // department lookup or save.
            if (OfflineMessageLimiter.IsLimited(ip))
                return StatusCode(StatusCodes.Status429TooManyRequests, new { message = "Too many offline messages. Please try again later." });
            int departmentId = 0;
            // A department named in the request takes precedence. An unknown name rejects the
            // message rather than falling back to the site's department.
            if (!string.IsNullOrWhiteSpace(request.Department))
            {
                var department = request.Department.Trim();
                if (department.Length > MaxDepartmentNameLength)
                    return BadRequest(new { message = $"Department must be {MaxDepartmentNameLength} characters or fewer." });

                var matched = (await _departments.GetAllAsync(ct))
                    .FirstOrDefault(d => string.Equals(d.DepartmentName, department, StringComparison.OrdinalIgnoreCase));
                if (matched == null)
                    return BadRequest(new { message = "Department is not available." });

                departmentId = matched.DepartmentId;
            }
            // A site's own department stamps the offline message when the request names none.
            else if (SelriTo.Web.Util.WidgetSites.NormalizeKey(siteId) != null
                     && HttpContext?.RequestServices?.GetService<SelriTo.Web.Services.WidgetSiteDirectory>() is { } sd
                     && (await sd.FindAsync(siteId!, ct))?.DepartmentId is { } deptId
                     && (await _departments.GetAllAsync(ct)).Any(d => d.DepartmentId == deptId))
                departmentId = deptId;

            var miss = new SupportMissChat
            {
                BeginTime = DateTime.UtcNow,
                DepartmentId = departmentId,
                AgentUserId = string.Empty,  // offline messages have no agent yet
                CustomerId = "offline_" + Guid.NewGuid().ToString("N")[..12],
                DisplayName = TrimTo(request.Name, MaxDepartmentNameLength),
                Email = request.Email!.Trim(),
                IPAddress = TrimTo(ip, MaxDepartmentNameLength),
                Culture = TrimTo(request.Culture, MaxDepartmentNameLength),
                Platform = TrimTo(request.Platform, MaxDepartmentNameLength),
                Browser = TrimTo(request.Browser, MaxDepartmentNameLength),
                Question = message,  // full message
                PageTitle = TrimOptionalTo(request.PageTitle, 255),
                PageUrl = SafeUrl.ForVisitorPageContext(request.Url, 2048),
                // Posted by the widget as document.referrer — untrusted, so normalized here.
                Referrer = SafeUrl.ForVisitorPageContext(request.Referrer, 2048)
            };
            // The alert payload and the response both read miss.MissChatId, so they come after the
            // save.
            await _missChats.AddAsync(miss, ct);

            // Best-effort team alert, after the save that matters.
            await AlertTeamOfOfflineMessageAsync(miss, request.Department?.Trim(), ct);

            return Ok(new { success = true, offlineMessageId = miss.MissChatId });
        }

        /// <summary>Raises the offline-message webhook and mails the support address, in the background.
        /// Fail-soft for both — neither an unconfigured mail sender nor a dropped webhook may break the save.</summary>
        private async Task AlertTeamOfOfflineMessageAsync(SupportMissChat miss, string? department, CancellationToken ct)
        {
            // Address resolved before the background work starts; the alert is on unless set to "false".
            string? recipient = null;
            // The recipient is resolved here, during the request, so the background task needs
            // neither the settings repository nor the request token.
            if (_mailer != null)
            {
                var offOff = await _settings.LoadSettingAsync("OfflineMessages.EmailAlert", ct);
                // Any value other than "false" (trimmed, any case) keeps the alert on, and that
                // includes an unset setting.
                if (!string.Equals(offOff?.Trim(), "false", StringComparison.OrdinalIgnoreCase))
                    recipient = (await _settings.LoadSettingAsync("SupportEmail", ct))?.Trim();
            }

            // These are copied into locals so the background lambda captures no reference to the
            // controller.
            var notifier = _notifier;
            var mailer = _mailer;
            var logger = _logger;
            var data = new
            {
                name = miss.DisplayName,
                email = miss.Email,
                department,
                question = miss.Question,
                pageUrl = miss.PageUrl,
                missChatId = miss.MissChatId
            };
            // The task is not awaited, so the response never waits on the webhook or the mail.
            // Each step has its own catch, so a failed webhook still lets the email go out.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (notifier != null)
                        await notifier.NotifyAsync("OFFLINE_MESSAGE", data, true);
                }
                catch (Exception ex) { logger?.LogWarning(ex, "Offline message webhook failed"); }

                try
                {
                    // A blank or unset SupportEmail means no email is sent, even when a mailer is
                    // registered.
                    if (mailer != null && !string.IsNullOrWhiteSpace(recipient))
                        await mailer.SendHtmlAsync(recipient,
                            SelriTo.Web.Util.OfflineMessageAlert.Subject(miss.DisplayName),
                            SelriTo.Web.Util.OfflineMessageAlert.Html(miss.DisplayName, miss.Email, department, miss.Question, miss.PageUrl),
                            CancellationToken.None);  // runs past the request, so not tied to its token
                }
                catch (Exception ex) { logger?.LogWarning(ex, "Offline message email failed"); }
            });
        }

        /// <summary>
        /// Post-session rating. The visitor id tells us the customer id;
        /// we update the most recent SupportSession row with the rating.
        /// </summary>
        [HttpPost("feedback")]
        public async Task<IActionResult> SubmitFeedback([FromBody] FeedbackRequest request, CancellationToken ct)
        {
            ApplyNoStoreHeaders(Response);

            if (request == null)
                return BadRequest(new { message = "Request body is required" });
            var visitorId = request.VisitorId?.Trim();
            // A visitor id must be 1 to 100 characters long after trimming.
            if (string.IsNullOrWhiteSpace(visitorId) || visitorId.Length > MaxPublicTriggers)
                return BadRequest(new { message = "A valid visitor id is required" });
            if (WidgetFeedback.NormalizeRating(request.Rating) is not int rating)
                return BadRequest(new { message = "Rating must be between 1 and 5." });
            var comment = WidgetFeedback.NormalizeComment(request.Comment);

            // An unknown visitor id gets the same success response as a rated session. Only the
            // latest session for that id is updated.
            var session = await _sessions.GetLastByCustomerIdAsync(visitorId, ct);
            if (session == null)
                return Ok(new { success = true });  // no session to rate — graceful no-op

            session.FeedbackRating = rating;
            session.AgentRating = rating;
            session.FeedbackMessage = comment;
            session.FeedbackFlag = 1;
            await _sessions.UpdateAsync(session, ct);

            return Ok(new { success = true });
        }

        private static string GetClientIp(HttpRequest request, HttpContext context)
            => TrimTo(Util.ClientIp.Get(context), MaxDepartmentNameLength);

        private static string TrimTo(string? value, int maxLength)
        {
            // TrimTo never returns null; a null input becomes an empty string.
            var trimmed = (value ?? string.Empty).Trim();
            return trimmed.Length > maxLength ? trimmed[..maxLength] : trimmed;
        }

        private static string? TrimOptionalTo(string? value, int maxLength)
            => string.IsNullOrWhiteSpace(value) ? null : TrimTo(value, maxLength);

        private static bool IsValidEmail(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var trimmed = value.Trim();
            // Whitespace inside the address is rejected before MailAddress parses it.
            if (trimmed.Contains(' ')) return false;

            try
            {
                var address = new System.Net.Mail.MailAddress(trimmed);
                return string.Equals(address.Address, trimmed, StringComparison.OrdinalIgnoreCase)
                       && address.User.Length > 0
                       && address.Host.Contains('.');
            }
            catch
            {
                return false;
            }
        }

        public static string? NormalizeOfflineMessageText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Only the outer whitespace is removed. Inner line breaks and spacing are kept.
            return value.Trim();
        }
}
