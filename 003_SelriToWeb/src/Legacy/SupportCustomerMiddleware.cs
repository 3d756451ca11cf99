/*
 * Serves the legacy cross-domain customer chat endpoints as plain-text responses inside the
 * ASP.NET Core pipeline, passing any other path on unchanged. A request goes through an IP
 * blocklist check, a per-IP sliding-window limit, form-then-query field reading with length
 * trimming, and then a dispatch on its Type value (PRESENCE, VISIT, WAIT, ACCEPT, REJECT). The
 * dispatch drives the shared SupportAgentChannel, which holds live customers and agents, and
 * optional services are looked up per request; many of them are skipped when absent or failing.
 * Results are prefixed strings such as OK:, INVITE:, READY:, REJECT: or ERROR:.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Portal;
using SelriTo.Core.Portal.LiveSupport;
using SelriTo.Web.Services;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Web.Util;

namespace SelriTo.Web.Legacy;

/// <summary>
/// Intercepts legacy chat.aspx CROSSDOMAIN requests that are routed to Razor Pages.
/// Normalizes input, enforces rate limits on visit pings, and delegates to the
/// existing portal services.
/// </summary>
public class SupportCustomerMiddleware
{
    private readonly RequestDelegate _next;

    // Input normalization limits. Applied before any portal service call so
    // downstream code never receives an oversized or unexpected value.
    private const int MaxIdentityLength   = 50;
    /// <summary>
    /// Email, culture, browser, platform and screen size are cut to this length.
    /// </summary>
    private const int MaxShortFieldLength = 50;   // free-text identity metadata
    /// <summary>
    /// Department, product fields, context data, user agent and page title are cut to this length.
    /// </summary>
    private const int MaxMediumFieldLength = 255;
    private const int MaxUrlLength         = 2048;  // browser URL proper
    /// <summary>
    /// Shared by the question and the raw CustomData answers.
    /// </summary>
    private const int MaxQuestionLength    = 4000;
    /// <summary>
    /// Requests allowed per client IP within the one-minute window of VisitLimiter.
    /// </summary>
    private const int MaxVisitsPerMinute   = 60;
    /// <summary>
    /// Passed to VisitLimiter as its key bound alongside the per-minute count and window.
    /// </summary>
    private const int MaxVisitThrottleKeys = 10000;

    public SupportCustomerMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// Order matters: non-legacy paths leave at once, a blocked IP gets 403 before the rate limiter
    /// is consulted, and only then is the body read and dispatched. Every response written here is
    /// text/plain.
    /// </summary>
    public async Task InvokeAsync(HttpContext context,
        ChatPortalService portalService)
    {
        var path = context.Request.Path;
        var isLegacy = IsLegacyCustomerPath(path);
        if (!isLegacy)
        {
            await _next(context);
            return;
        }

        var clientIp = GetClientIp(context);
        // A blocked IP is answered before VisitLimiter.IsLimited runs, so it never reaches the
        // limiter in this method.
        var blocked = await IsIpBlockedAsync(context, clientIp);
        if (blocked)
        {
            context.Response.StatusCode = 403;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync("REJECT:Blocked.");
            return;
        }

        // Checked on every legacy request, whatever its Type, keyed by the trimmed client IP.
        if (VisitLimiter.IsLimited(clientIp))
        {
            context.Response.StatusCode = 429;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync("REJECT:Too many requests. Please try again later.");
            return;
        }

        try
        {
            // The form is read only for form content types; otherwise form stays null and GetValue
            // falls back to the query string alone.
            var form = context.Request.HasFormContentType
                ? await context.Request.ReadFormAsync()
                : null;
            var query = context.Request.Query;

            // A missing Type becomes an empty string, which ProcessAsync answers with
            // ERROR:Unknown type.
            var type = GetValue(form, query, "Type") ?? "";

            var responseText = await ProcessAsync(type.ToUpperInvariant(), form, query, portalService, context);

            // Every type except PRESENCE, including ones that ended in an error, kicks the SignalR
            // push signal when that service is registered.
            if (type.ToUpperInvariant() != "PRESENCE")
                context.RequestServices.GetService<SignalRPushSignal>()?.Kick();

            // REJECT: answers carry no status set here, so only ERROR: answers become 400.
            if (responseText.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase))
            {
                // The body stays `ERROR:` + text; the 400 status lets API clients
                // map it to an invalid request instead of a generic transport error.
                context.Response.StatusCode = 400;
            }
            
            context.Response.ContentType = "text/plain";
            context.Response.Headers.CacheControl = "no-cache, no-store";
            await context.Response.WriteAsync(responseText);
        }
        catch (Exception)
        {
            // The plain-text channel cannot represent an exception body, and reflecting ex.Message would reintroduce
            // a reflected-content-injection path. Keep 400 for API classifiers and sanitize the payload.
            context.Response.StatusCode = 400;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync("ERROR:Request could not be processed.");
        }
    }

    // ---- Request classification ------------------------------------------------

    private static bool IsLegacyCustomerPath(PathString path)
    {
        // A null path value is treated as empty, so it matches none of the three patterns.
        var p = path.Value ?? "";
        // Substring matches for the two crossdomain names, but customerwait must end the path; all
        // comparisons ignore case.
        return p.Contains("crossdomainchat", StringComparison.OrdinalIgnoreCase)
            || p.Contains("crossdomainwait",  StringComparison.OrdinalIgnoreCase)
            || p.EndsWith("/customerwait",    StringComparison.OrdinalIgnoreCase);
    }

    // ---- Request dispatch ------------------------------------------------------

    private static async Task<string> ProcessAsync(string type, IFormCollection? form,
        IQueryCollection query, ChatPortalService portalService, HttpContext httpContext)
    {
        // Normalize all incoming string fields to their permitted length before
        // any service call.
        var clientIp = GetClientIp(httpContext);
        // Name is never null: a missing value becomes empty before trimming.
        var name = TrimTo(GetValue(form, query, "Name") ?? "", MaxIdentityLength);
        var email = TrimOptionalTo(GetValue(form, query, "Email"), MaxShortFieldLength);
        var department = TrimOptionalTo(GetValue(form, query, "Department"), MaxMediumFieldLength);
        var question = TrimOptionalTo(GetValue(form, query, "Question"), MaxQuestionLength);
        var customData = TrimOptionalTo(GetValue(form, query, "CustomData"), MaxQuestionLength);
        // The pre-chat field values are attacker-controllable, so they are sanitized against
        // the site's configured field definition before they are stored — only declared,
        // valid fields survive.
        if ((type == "VISIT" || type == "WAIT") && !string.IsNullOrEmpty(customData))
            customData = await SanitizeCustomFieldAnswersAsync(httpContext, customData);
        // Signed visitor identity (server-verified; absent ⇒ no claim). Only the
        // customer ops VISIT/WAIT accept it.
        string? identityClaimJson = null;
        if (type == "VISIT" || type == "WAIT")
            identityClaimJson = await EvaluateIdentityAsync(httpContext, form, query);
        var culture = TrimOptionalTo(GetValue(form, query, "Culture"), MaxShortFieldLength);
        var browserName = TrimOptionalTo(GetValue(form, query, "Browser"), MaxShortFieldLength);
        var platformName = TrimOptionalTo(GetValue(form, query, "Platform"), MaxShortFieldLength);
        // Absolute http(s) only: a hand-crafted request could otherwise submit a
        // javascript:/data: URI that renders as a live link.
        var url = SafeUrl.ForVisitorPageContext(GetValue(form, query, "Url"), MaxUrlLength);
        var referrer = SafeUrl.ForVisitorPageContext(GetValue(form, query, "Referrer"), MaxUrlLength);
        var productName = TrimOptionalTo(GetValue(form, query, "ProductName"), MaxMediumFieldLength);
        var productKey = TrimOptionalTo(GetValue(form, query, "ProductKey"), MaxMediumFieldLength);
        var contextData = TrimOptionalTo(GetValue(form, query, "ContextData"), MaxMediumFieldLength);
        // The UserAgent field wins over the request header; the header is used only when the field
        // is missing or empty.
        var userAgent = TrimOptionalTo(GetValue(form, query, "UserAgent") ?? httpContext.Request.Headers.UserAgent.ToString(), MaxMediumFieldLength);
        var screenSize = TrimOptionalTo(GetValue(form, query, "ScreenSize"), MaxShortFieldLength);
        var pageTitle = TrimOptionalTo(GetValue(form, query, "PageTitle"), MaxMediumFieldLength);
        // The fallback id takes the first 16 characters: the 8-character prefix plus 8 hex digits
        // of a new GUID. The chosen value is sanitized by VisitorQueue.SanitizeField, then trimmed
        // to 50.
        var uniqueId = TrimTo(VisitorQueue.SanitizeField(GetValue(form, query, "HCUID") ?? GetValue(form, query, "UniqueId") ?? $"visitor_{Guid.NewGuid():N}"[..16]), MaxIdentityLength);
        // If sanitizing left nothing usable, a fresh generated id replaces it, so uniqueId is
        // never blank past this point.
        if (string.IsNullOrWhiteSpace(uniqueId))
            uniqueId = $"visitor_{Guid.NewGuid():N}"[..16];

        // Because uniqueId always has a value by now, the check reads the raw HCUID and UniqueId
        // fields instead; a VISIT or WAIT with neither those nor a name is refused.
        if ((type == "VISIT" || type == "WAIT")
            && string.IsNullOrWhiteSpace(name)
            && string.IsNullOrWhiteSpace(GetValue(form, query, "HCUID"))
            && string.IsNullOrWhiteSpace(GetValue(form, query, "UniqueId")))
            return "ERROR:Name or visitor id is required";

        // Every legacy visitor identity is built as anonymous, carrying the trimmed client IP.
        var identity = new ChatIdentity
        {
            UniqueId    = uniqueId,
            DisplayName = name,
            IsAnonymous = true,
            IPAddress   = clientIp,
        };

        var agentChannel = portalService.AgentChannel;
        WidgetSite? widgetSite = null;

        // A registered site's routed department applies only when the visitor picked no
        // department, so an explicit choice always wins.
        if (type is "VISIT" or "WAIT" or "PRESENCE")
        {
            // The site id comes from the query string only, never from the form body.
            widgetSite = await ResolveSiteAsync(httpContext);
            if (widgetSite?.DepartmentId is not null && string.IsNullOrWhiteSpace(department))
                department = await RoutedDepartmentAsync(httpContext, department, widgetSite);
        }

        switch (type)
        {
            // Presence pings report tracking state and any pending invite; they never run the
            // capacity check and pass no identity claim or department agent set.
            case "PRESENCE":
                {
                    var settingsP = httpContext.RequestServices.GetService<ISettingsRepository>();
                    // With no settings repository, a settings read failure, or tracking not
                    // enabled, the answer is OFF and the customer record is not touched.
                    if (settingsP == null) return "OFF";

                    string? trackingEnabled;
                    string? intervalJson;
                    try
                    {
                        trackingEnabled = await settingsP.LoadSettingAsync("VisitorTracking.Enabled");
                        intervalJson = await settingsP.LoadSettingAsync("VisitorTracking.IntervalSeconds");
                    }
                    catch
                    {
                        return "OFF";
                    }
                    if (!VisitorTracking.IsEnabled(trackingEnabled))
                        return "OFF";

                    agentChannel.HandleCustomerWait(identity, department, question, email, customData, culture, browserName, platformName, url, referrer, productName, productKey, contextData, userAgent, screenSize, pageTitle, null, null, true);
                    // The interval is parsed from the setting by VisitorTracking.IntervalSeconds
                    // and echoed in every OK and INVITE answer.
                    var intervalSeconds = VisitorTracking.IntervalSeconds(intervalJson);
                    var info = agentChannel.FindCustomer(uniqueId);
                    StampSite(info, widgetSite);
                    // When the client reports an invite answer, a pending invite on the record is
                    // cleared and plain OK is returned, so the invite is not offered again.
                    if (VisitorTracking.IsInviteAnswer(GetValue(form, query, "InviteResponse")))
                    {
                        if (info != null) agentChannel.ClearCustomerInvite(info);
                        return $"OK:{intervalSeconds}";
                    }
                    // A server-side invite is reported as INVITE:interval:message, the message
                    // passed through VisitorTracking.NormalizeInviteMessage.
                    if (info?.Status == "SERVERINVITE")
                        return $"INVITE:{intervalSeconds}:{VisitorTracking.NormalizeInviteMessage(info.InviteMessage)}";

                    return $"OK:{intervalSeconds}";
                }

            case "VISIT":
                {
                    // Item1 says whether the visit may proceed, Item2 is the REJECT text when it
                    // may not, and Item3 is the department's agent id set handed on to
                    // HandleCustomerWait.
                    var identityResult = await CheckOnlineAgentCapacityAsync(agentChannel, department, httpContext);
                    if (!identityResult.Item1) return identityResult.Item2;
                    agentChannel.HandleCustomerWait(identity, department, question, email, customData, culture, browserName, platformName, url, referrer, productName, productKey, contextData, userAgent, screenSize, pageTitle, identityClaimJson, identityResult.Item3, true);
                    // FindCustomer is called again after HandleCustomerWait so the site stamp and
                    // resume id land on the record it just created or updated.
                    StampSite(agentChannel.FindCustomer(uniqueId), widgetSite);
                    await ApplyResumeAsync(httpContext, form, query, agentChannel.FindCustomer(uniqueId));
                    await RecordCampaignReplyAsync(httpContext, form, query, uniqueId);
                    // A VISIT registers the visitor and answers with a waiting frame; unlike WAIT,
                    // it does not call SetCustomerWaiting.
                    return VisitorQueue.WaitingFrame(QueuePositionOf(agentChannel, uniqueId), name, uniqueId);
                }

            case "WAIT":
                {
                    var visit = agentChannel.FindCustomer(uniqueId);
                    // A visitor already in GOSERVICE or SERVICE is answered READY straight away,
                    // before any capacity check, so a polling client in service is never rejected
                    // as busy.
                    if (visit != null && (visit.Status == "GOSERVICE" || visit.Status == "SERVICE"))
                    {
                        var snap = portalService.GetOrCreateSessionChannel(visit);
                        return $"READY:{uniqueId}:{snap.PlaceName}";
                    }
                    var waitCheck = await CheckOnlineAgentCapacityAsync(agentChannel, department, httpContext);
                    if (!waitCheck.Item1) return waitCheck.Item2;
                    // HandleCustomerWait returns the command as Item1 and the customer record as
                    // Item2.
                    var waitResult = agentChannel.HandleCustomerWait(identity, department, question, email, customData, culture, browserName, platformName, url, referrer, productName, productKey, contextData, userAgent, screenSize, pageTitle, identityClaimJson, waitCheck.Item3, true);
                    var command = waitResult.Item1;
                    var customer = waitResult.Item2;
                    StampSite(customer, widgetSite);
                    await ApplyResumeAsync(httpContext, form, query, customer);
                    // A pending server invite is cleared, and the command takes the status left
                    // after clearing, so whether a queue entry follows depends on that status
                    // reading VISIT.
                    if (customer.Status == "SERVERINVITE")
                    {
                        agentChannel.ClearCustomerInvite(customer);
                        command = customer.Status;
                    }
                    // Only a VISIT command puts the customer into the waiting state, wakes
                    // auto-assignment and queues a push notification.
                    if (command == "VISIT")
                    {
                        // This WAIT is what creates the queue entry.
                        agentChannel.SetCustomerWaiting(customer);
                        httpContext.RequestServices.GetService<AutoAssignmentService>()?.Kick();
                        var push = httpContext.RequestServices.GetService<SelriTo.Web.Services.WebPushService>();
                        if (push != null)
                        {
                            var departmentAgents = customer.DepartmentAgentIds;
                            // The push targets the department's agents when that list is
                            // non-empty; null is passed when there are none.
                            push.Enqueue(SelriTo.Web.Services.Push.PushNotifications.WaitingChat(
                                departmentAgents is { Count: > 0 } ? departmentAgents.ToList() : null,
                                customer.DisplayName,
                                customer.Department,
                                customer.Question));
                        }
                    }
                    // Assignment kicked above may already have moved the customer into service, so
                    // the status is checked again before answering with a waiting frame.
                    if (customer.Status == "GOSERVICE" || customer.Status == "SERVICE")
                    {
                        var snap = portalService.GetOrCreateSessionChannel(customer);
                        return $"READY:{uniqueId}:{snap.PlaceName}";
                    }
                    return VisitorQueue.WaitingFrame(QueuePositionOf(agentChannel, uniqueId), name, uniqueId);
                }

            case "ACCEPT":
                {
                    // ACCEPT only reports state: it neither creates a record nor runs the capacity
                    // check.
                    var customerAccept = agentChannel.FindCustomer(uniqueId);
                    if (customerAccept == null)
                        return "ERROR:Customer not found";

                    if (customerAccept.Status == "GOSERVICE" || customerAccept.Status == "SERVICE")
                    {
                        var snap = portalService.GetOrCreateSessionChannel(customerAccept);
                        return $"READY:{uniqueId}:{snap.PlaceName}";
                    }
                    return VisitorQueue.WaitingFrame(QueuePositionOf(agentChannel, uniqueId), name, uniqueId);
                }

            case "REJECT":
                // Returns OK without checking whether a customer with that id existed.
                agentChannel.RemoveCustomer(uniqueId);
                return "OK";

            default:
                return "ERROR:Unknown type";
        }
    }

    /// <summary>
    /// Sums the waiting visitors that would already be served ahead of <paramref name="uniqueId"/>
    /// — the shared <see cref="VisitorQueue.Position"/> walk over live waiting customers.
    /// </summary>
    private static int QueuePositionOf(SupportAgentChannel agentChannel, string uniqueId)
    {
        // Only customers in WAIT status take part; each is reduced to its id, department and begin
        // time for VisitorQueue.Position.
        var waiting = agentChannel.GetAllCustomers()
            .Where(c => c.Status == "WAIT")
            .Select(c => new VisitorQueue.Entry(c.Identity.UniqueId, c.Department, c.BeginTime));
        return VisitorQueue.Position(waiting, uniqueId);
    }

    private static async Task<string?> EvaluateIdentityAsync(HttpContext context, IFormCollection? form, IQueryCollection query)
    {
        // The Z-prefixed fields are passed through unchanged to WidgetIdentity.EvaluateAsync,
        // which decides whether a claim results.
        var claim = await WidgetIdentity.EvaluateAsync(context.RequestServices,
            GetValue(form, query, "ZIdentifier"),
            GetValue(form, query, "ZIdentifierHash"),
            GetValue(form, query, "ZUserName"),
            GetValue(form, query, "ZUserEmail"),
            GetValue(form, query, "ZUserPhone"),
            GetValue(form, query, "ZAttributes"),
            default);
        // No claim yields null, which HandleCustomerWait receives as the identity claim argument.
        return claim == null ? null : WidgetIdentity.Serialize(claim);
    }

    /// <summary>
    /// Resolves the ZResume token to the visitor's prior session so the customer
    /// record carries it. Only when nothing has been carried so far.
    /// </summary>
    private static async Task ApplyResumeAsync(
        HttpContext context, IFormCollection? form, IQueryCollection query,
        SupportCustomerItem? customer)
    {
        var token = GetValue(form, query, "ZResume");
        // A customer that already has a ResumeSessionId keeps it; the token is not resolved a
        // second time.
        if (customer is null || string.IsNullOrEmpty(token) || customer.ResumeSessionId is not null)
            return;

        try
        {
            var conversations = context.RequestServices.GetService<WebConversationService>();
            var session = conversations is null
                ? null
                : await conversations.FromTokenAsync(token!, context.RequestAborted);
            if (session is not null)
                customer.ResumeSessionId = session.SessionId;
        }
        catch
        {
            // ZResume is optional; a failed resolve just carries nothing.
        }
    }

    /// <summary>
    /// Marks the visitor's campaign message as replied once they send a VISIT.
    /// Silent on a bad id or tracking failure.
    /// </summary>
    private static async Task RecordCampaignReplyAsync(
        HttpContext context, IFormCollection? form, IQueryCollection query, string visitorId)
    {
        // Only a positive integer ZCampaign counts; missing, non-numeric, zero or negative values
        // return without any call.
        if (!int.TryParse(GetValue(form, query, "ZCampaign"), out var queueId) || queueId <= 0)
            return;

        try
        {
            var campaigns = context.RequestServices.GetService<ICampaignRepository>();
            if (campaigns is not null)
                await campaigns.MarkRepliedAsync(queueId, visitorId, DateTime.UtcNow, default);
        }
        catch
        {
            // Campaign analytics are best-effort; never break the chat.
        }
    }

    private static async Task<WidgetSite?> ResolveSiteAsync(HttpContext context)
    {
        var siteId = context.Request.Query["siteId"].ToString();
        // No siteId means no registered site, so no routing and no site stamp follow.
        if (siteId.Length == 0) return null;
        var sites = context.RequestServices.GetService<WidgetSiteDirectory>();
        return sites is null ? null : await sites.FindAsync(siteId, context.RequestAborted);
    }

    private static async Task<string?> RoutedDepartmentAsync(
        HttpContext context, string? picked, WidgetSite? site)
    {
        try
        {
            var departments = context.RequestServices.GetService<IDepartmentRepository>();
            // Without a department repository the visitor's own (empty) choice is returned
            // unchanged.
            return departments is null
                ? picked
                : WidgetSites.RoutedDepartment(picked, site,
                    await departments.GetAllAsync());
        }
        catch
        {
            // Routing is best-effort; a read failure must never break an otherwise good visit ping.
            return picked;
        }
    }

    /// <summary>
    /// Stamp the request's registered site onto the freshly visited/queued customer so the
    /// host filter can scope the agent list.
    /// </summary>
    private static void StampSite(SupportCustomerItem? customer, WidgetSite? site)
    {
        // Either side missing leaves the customer untouched.
        if (customer == null || site == null) return;
        customer.SiteId = site.SiteId;
        customer.SiteTeamId = site.TeamId;
    }

    private static async Task<string?> SanitizeCustomFieldAnswersAsync(HttpContext context, string rawAnswers)
    {
        var settings = context.RequestServices.GetService<ISettingsRepository>();
        // Without a settings repository the custom answers are dropped entirely rather than stored
        // raw.
        if (settings == null) return null;
        try
        {
            var definitionJson = await settings.LoadSettingAsync("Widget.CustomFields");
            var definition = CustomFields.ParseDefinition(definitionJson);
            // Only fields declared in the Widget.CustomFields definition and passing
            // CustomFields.SanitizeAnswers remain.
            return CustomFields.SanitizeAnswers(rawAnswers, definition);
        }
        catch
        {
            return null; // settings read failure ⇒ drop the attacker payload rather than store it raw
        }
    }
    // ---- Parameter helpers ----------------------------------------------------

    private static string? GetValue(IFormCollection? form, IQueryCollection query, string key)
    {
        // The form wins over the query string; an empty form value counts as missing and falls
        // through to the query.
        var fromForm = form?[key].ToString();
        if (!string.IsNullOrEmpty(fromForm)) return fromForm;

        var fromQuery = query[key].ToString();
        // An empty value is returned as null, so callers can use ?? fallbacks.
        return string.IsNullOrEmpty(fromQuery) ? null : fromQuery;
    }

    private static string TrimTo(string value, int maxLength)
    {
        // Whitespace is trimmed before the cut, e.g. "  abcdef  " with maxLength 4 gives "abcd".
        var trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }

    /// <summary>
    /// The client IP used for blocking, rate limiting and the identity is capped at 50 characters.
    /// </summary>
    private static string GetClientIp(HttpContext context) => TrimTo(ClientIp.Get(context), 50);

    private static string? TrimOptionalTo(string? value, int maxLength)
    {
        // Blank or whitespace-only input becomes null rather than an empty string.
        if (string.IsNullOrWhiteSpace(value)) return null;
        return TrimTo(value, maxLength);
    }

    /// <summary>
    /// Returns (accept, rejection text, department agent set). The order of checks: no online
    /// agents at all accepts, so the visitor can still queue; a department whose agents are all
    /// offline rejects; missing settings or no caps configured accept; otherwise at least one
    /// eligible online agent must have room.
    /// </summary>
    private static async Task<(bool, string, HashSet<string>?)> CheckOnlineAgentCapacityAsync(
        SupportAgentChannel agentChannel,
        string? department,
        HttpContext context)
    {
        var allowedDepartmentAgents = await ResolveDepartmentAgentsAsync(context, department);

        var onlineAgents = agentChannel.GetAllUsers()
            .Where(u => !u.AppearOffline && u.OnlineStatus != "OFFLINE")
            .ToArray();
        // When nobody is online, the visitor is accepted rather than turned away.
        if (onlineAgents.Length == 0)
            return (true, string.Empty, allowedDepartmentAgents);

        // A null or empty department agent set applies no filter, so every online agent stays
        // eligible.
        if (allowedDepartmentAgents is { Count: > 0 })
        {
            onlineAgents = onlineAgents
                .Where(agent => allowedDepartmentAgents.Contains(agent.Identity.UniqueId))
                .ToArray();
            if (onlineAgents.Length == 0)
                return (false, "REJECT:No agents are available for this department.", allowedDepartmentAgents);
        }

        var settings = context.RequestServices.GetService<ISettingsRepository>();
        if (settings == null)
            return (true, string.Empty, allowedDepartmentAgents);

        var maxSessionsJson = await settings.LoadSettingAsync("MaxSessions");
        var maxSessions = SelriTo.Core.Automation.AgentCapacity.ParseGlobal(maxSessionsJson);
        var capacityJson = await settings.LoadSettingAsync("Agents.Capacity");
        var capacity = SelriTo.Core.Automation.AgentCapacity.Parse(capacityJson);
        var features = context.RequestServices.GetService<SelriTo.Core.Licensing.IFeatureGate>();
        var ownCapacity = SelriTo.Core.Automation.AgentCapacity.ForTier(
            capacity, features?.IsEnabled(SelriTo.Core.Licensing.PaidFeature.PerAgentCapacity) ?? false);
        // Zero or negative MaxSessions together with no per-agent caps means no limit is enforced.
        if (maxSessions <= 0 && ownCapacity.Count == 0)
            return (true, string.Empty, allowedDepartmentAgents);

        // Active sessions grouped by assigned agent.
        var activeByAgent = agentChannel.GetAllCustomers()
            .Where(c => c.Status == "GOSERVICE" || c.Status == "SERVICE")
            .Where(c => !string.IsNullOrWhiteSpace(c.RoutingAgentId))
            .GroupBy(c => c.RoutingAgentId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Example: an agent with cap 3 and 3 active sessions is full, with 2 has room; an agent
        // with no active entry always has room.
        bool hasCapacity = onlineAgents.Any(agent =>
        {
            // Per-agent caps, else the global MaxSessions default.
            int cap = SelriTo.Core.Automation.AgentCapacity.Effective(
                agent.Identity.UniqueId, ownCapacity, maxSessions);
            // No capacity configured ⇒ unlimited.
            return cap <= 0
                || !activeByAgent.TryGetValue(agent.Identity.UniqueId, out var active)
                || active < cap;
        });

        return hasCapacity
            ? (true, string.Empty, allowedDepartmentAgents)
            : (false, "REJECT:All agents are currently busy.", allowedDepartmentAgents);
    }

    private static async Task<HashSet<string>?> ResolveDepartmentAgentsAsync(HttpContext context, string? department)
    {
        // A blank department name means no agent restriction.
        if (string.IsNullOrWhiteSpace(department))
            return null;

        var departmentRepository = context.RequestServices.GetService<IDepartmentRepository>();
        if (departmentRepository == null)
            return null;

        try
        {
            var departments = await departmentRepository.GetAllAsync();
            // Department names match case-insensitively; the first match is used.
            var matched = departments.FirstOrDefault(d =>
                string.Equals(d.DepartmentName, department, StringComparison.OrdinalIgnoreCase));

            return matched?.Agents.Select(a => a.AgentUserId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // A repository failure yields no restriction rather than a rejection.
            return null;
        }
    }

    // ---- IP blacklist check ---------------------------------------------------

    /// <summary>
    /// Called by the admin IpBlocked settings save so the in-memory blocklist is rebuilt on
    /// the next request rather than serving the old list until the TTL expires.
    /// </summary>
    public static void InvalidateIpBlockCache() => IpBlockList.Invalidate();

    private static Task<bool> IsIpBlockedAsync(HttpContext context, string clientIp)
        => IpBlockList.IsBlockedAsync(context.RequestServices, clientIp);

    /// <summary>
    /// Static, so one limiter is shared by every request this middleware handles, keyed by client
    /// IP.
    /// </summary>
    private static readonly SlidingWindowRateLimiter VisitLimiter
        = new(MaxVisitsPerMinute, TimeSpan.FromMinutes(1), MaxVisitThrottleKeys, null);
}
