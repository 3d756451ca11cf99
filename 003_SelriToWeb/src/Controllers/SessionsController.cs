#nullable enable
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Text;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Agent-facing conversation API. Every per-conversation action loads the session first and asks
/// ConversationService for the caller's access. Missing is 404, no access is 403, and a merged-away
/// conversation (ReadOnly) is 409 wherever a write is refused.
/// </summary>
[ApiController]
[Route("api/v1/[controller]")]
[Authorize]
public class SessionsController : ControllerBase
{
    private const int MaxSearchRangeDays = 366;
    private const int MaxSearchResults = 500;
    private const int MaxFilterLength = 100;
    private const int MaxFreeTextLength = 100;
    private const int MaxTranscriptMessages = 1000;

    private readonly ISessionRepository _sessions;
    private readonly IMessageRepository _messages;
    private readonly IDepartmentRepository _departments;
    private readonly Services.AuditLogService _audit;
    private readonly ConversationService _conversations;
    private readonly IConversationRepository _conversationData;
    private readonly IUserRepository _users;
    /// <summary>
    /// The four optional collaborators may be absent. Each feature that needs one then answers
    /// empty or skips its check instead of failing.
    /// </summary>
    private readonly ConversationAttributeService? _attributes;
    private readonly IAutomationRepository? _automation;
    private readonly SlaService? _sla;
    private readonly IChannelRepository? _channels;

    public SessionsController(
        ISessionRepository sessions,
        IMessageRepository messages,
        IDepartmentRepository departments,
        Services.AuditLogService audit,
        ConversationService conversations,
        IConversationRepository conversationData,
        IUserRepository users,
        ConversationAttributeService? attributes = null,
        IAutomationRepository? automation = null,
        SlaService? sla = null,
        IChannelRepository? channels = null)
    {
        _channels = channels;
        _attributes = attributes;
        _automation = automation;
        _sla = sla;
        _sessions = sessions;
        _messages = messages;
        _departments = departments;
        _audit = audit;
        _conversations = conversations;
        _conversationData = conversationData;
        _users = users;
    }

    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] DateTime? start,
        [FromQuery] DateTime? end,
        [FromQuery] string? agentId,
        [FromQuery] string? departmentId,
        [FromQuery] string? customer,
        [FromQuery] string? email,
        [FromQuery] string? tags,
        [FromQuery] string? q,
        [FromQuery] string? status,
        [FromQuery] string? priority,
        [FromQuery] string? assignee,
        [FromQuery] string? label,
        [FromQuery] string? sort,
        [FromQuery] string? inbox,
        [FromQuery] string? team,
        [FromQuery] string? site,
        [FromQuery] bool participating = false,
        [FromQuery] bool away = false,
        CancellationToken ct = default,
        [FromQuery] int? company = null)
    {
        if (company.HasValue && company.Value <= 0) return BadRequest(new { error = "company must be a company id." });
        // "to" holds the start and "from" the end; both go to the query as Start and End in that
        // order. With no bounds given, the window is the last 30 days up to now.
        var to = start ?? DateTime.UtcNow.AddDays(-30);
        var from = end ?? DateTime.UtcNow;
        // Label wins over tags when both are sent. Either one ends up as the single Tag filter.
        var phrase = string.IsNullOrWhiteSpace(label) ? tags : label;

        // Date range and text lengths are checked before the inbox, team and site values. The
        // first failing check is the only error returned.
        var validationResult = ValidateSessionQuery(to, from, agentId, departmentId, customer, email, phrase, q)
            ?? ValidateInboxFilters(status, priority, assignee, sort);
        if (validationResult != null)
            return validationResult;

        var requestedInbox = inbox?.Trim().ToLowerInvariant();
        // A numeric inbox passes without a sign check, unlike team and site below, which must be
        // positive ids.
        if (!string.IsNullOrEmpty(requestedInbox) && requestedInbox is not ("all" or "web" or "channels")
            && !int.TryParse(requestedInbox, out _))
            return BadRequest(new { error = "inbox must be all, web, channels, or an inbox id." });

        var requestedTeam = team?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(requestedTeam) && requestedTeam is not ("all" or "none")
            && (!int.TryParse(requestedTeam, out var teamId) || teamId <= 0))
            return BadRequest(new { error = "team must be all, none, or a team id." });

        var requestedSite = site?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(requestedSite) && requestedSite is not ("all" or "none")
            && (!int.TryParse(requestedSite, out var siteId) || siteId <= 0))
            return BadRequest(new { error = "site must be all, none, or a site id." });

        var currentUser = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // A caller without conversations.manage only sees conversations they take part in, and
        // their agentId filter is dropped instead of honoured.
        var canSeeAll = Permissions.Can(User, "conversations.manage");
        var assigneeFilter = assignee?.Trim().ToLowerInvariant() switch
        {
            null or "" or "all" => null,
            "me" or "mine" => currentUser,
            "unassigned" or "none" => "\0unassigned",
            _ => assignee!.Trim()
        };

        var sessions = await _sessions.QueryConversationsAsync(new ConversationQuery
        {
            Start = to,
            End = from,
            ParticipantScope = canSeeAll ? null : currentUser,
            AgentId = canSeeAll ? agentId : null,
            DepartmentId = departmentId,
            Customer = customer,
            CustomerExact = ShouldUseExactCustomerLookup(customer, email, phrase, q),
            Email = email,
            Tag = string.IsNullOrWhiteSpace(phrase) ? null : phrase.Trim(),
            Status = ConversationState.NormalizeStatus(status),
            Priority = ConversationState.NormalizePriority(priority),
            Assignee = assigneeFilter,
            Sort = sort?.Trim().ToLowerInvariant(),
            Inbox = requestedInbox is null or "" or "all" ? null : requestedInbox,
            Participating = participating ? currentUser : null,
            ScopeIncludesMentions = participating,
            OutsideHoursOnly = away,
            Team = requestedTeam is null or "" or "all" ? null : requestedTeam,
            Site = requestedSite is null or "" or "all" ? null : requestedSite,
            CompanyId = company,
            MaxResults = MaxSearchResults
        }, ct);

        // Free text is matched in memory: first against the listing's own columns, then, for rows
        // that did not match there, against message text.
        if (!string.IsNullOrWhiteSpace(q))
        {
            var needle = q.Trim();
            var metaMatches = sessions.Where(s =>
                (s.DisplayName?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
                || (s.Email?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
                || (s.Question?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
                || (s.Tags?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
                || (s.SessionData?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false))
                .Select(s => s.SessionId).ToHashSet();
            var hitIds = new HashSet<int>(metaMatches);

            // Needles of one or two characters search metadata only. Message text is not scanned
            // for them.
            if (needle.Length >= 3)
            {
                var messageHits = await _messages.FindSessionIdsByTextAsync(needle,
                    sessions.Where(s => !metaMatches.Contains(s.SessionId)).Select(s => s.SessionId).ToList(), ct);
                foreach (var id in messageHits) hitIds.Add(id);
            }
            // Re-filtering the original list keeps the query's sort order. The hit set carries no
            // order of its own.
            sessions = sessions.Where(s => hitIds.Contains(s.SessionId)).ToList();
        }

        var departments = await _departments.GetAllAsync(ct);
        var deptNamesById = departments.ToDictionary(d => d.DepartmentId, d => d.DepartmentName);
        var inboxes = await InboxLookupAsync(ct);
        var siteNames = await SiteLookupAsync(ct);
 
        return Ok(sessions.Select(s =>
        {
            // A department id with no department leaves deptName null; ids of zero or below always
            // report no department.
            deptNamesById.TryGetValue(s.DepartmentId, out var deptName);
            return new
            {
                s.SessionId,
                s.BeginTime,
                s.DepartmentId,
                Department = s.DepartmentId > 0 ? deptName : null,
                s.AgentUserId,
                s.CustomerId,
                s.DisplayName,
                s.Email,
                s.Question,
                s.AgentRating,
                s.Tags,
                s.ActiveTime,
                Status = ConversationState.EffectiveStatus(s),
                Priority = ConversationState.EffectivePriority(s),
                Assignee = ConversationState.EffectiveAssignee(s),
                s.SnoozedUntil,
                SlaBreaches = SplitKinds(s.SlaBreaches),
                Muted = s.Muted ?? false,
                OutsideHours = s.OutsideHours ?? false,
                s.InboxId,
                Channel = ChannelOf(s, inboxes),
                Inbox = s.InboxId is { } boxId && inboxes.TryGetValue(boxId, out var box) ? box.Name : null,
                s.MergedIntoId,
                s.TeamId,
                s.SiteId,
                Site = SiteNameOf(s.SiteId, siteNames)
            };
        }));
    }

    /// <summary>Site id to domain name, for every site that still exists. An id missing from
    /// this map names a site that has since been deleted.</summary>
    private async Task<IReadOnlyDictionary<int, string>> SiteLookupAsync(CancellationToken ct)
    {
        // Resolved per request and optional. With no directory registered the map is empty, so
        // every non-null site id reads as a deleted site.
        var directory = HttpContext?.RequestServices?.GetService<WidgetSiteDirectory>();
        if (directory == null) return new Dictionary<int, string>();

        var sites = await directory.GetAllAsync(ct);
        return sites.ToDictionary(s => s.SiteId, s => s.Name);
    }

    /// <summary>
    /// The site a conversation was opened from, for an agent's listing.
    ///
    /// A null <paramref name="siteId"/> and an id that names no site are different answers:
    /// the first is a conversation no widget site authored, the second is a widget conversation
    /// whose site has since been deleted — and those must read differently.
    /// </summary>
    private static string? SiteNameOf(int? siteId, IReadOnlyDictionary<int, string> names)
        => siteId is { } id
            ? names.TryGetValue(id, out var name) ? name : $"(deleted site {id})"
            : null;

    /// <summary>Inbox id to name and channel type, for every inbox that still exists. A
    /// conversation can point at an inbox since deleted; <see cref="ChannelOf"/> treats a missing
    /// entry as such rather than as a web conversation.</summary>
    private async Task<Dictionary<int, (string Name, string ChannelType)>> InboxLookupAsync(CancellationToken ct)
    {
        // With no channel repository every inbox id misses the map, and ChannelOf reports such
        // conversations as "deleted".
        if (_channels == null) return new Dictionary<int, (string, string)>();

        var inboxes = await _channels.GetInboxesAsync(ct);
        return inboxes.ToDictionary(i => i.InboxId, i => (i.Name, i.ChannelType));
    }

    /// <summary>
    /// The conversation's channel for the agent's listing and client panel.
    /// </summary>
    private static string ChannelOf(SupportSession s, IReadOnlyDictionary<int, (string Name, string ChannelType)> inboxes)
    {
        if (s.InboxId is not { } inboxId) return "web";

        // An inbox_id that names no inbox is an orphan, not a web conversation: the inbox
        // was deleted under it, and labelling it "web" would invite an agent to reply into
        // nothing.
        return inboxes.TryGetValue(inboxId, out var inbox) ? inbox.ChannelType : "deleted";
    }

    /// <summary>Splits the comma-delimited SLA breach column into its values.</summary>
    private static string[] SplitKinds(string? raw)
        => (raw ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [HttpGet("export")]
    [Authorize(Policy = "perm:conversations.manage")]
    public async Task<IActionResult> Export(
        [FromQuery] DateTime? start,
        [FromQuery] DateTime? end,
        [FromQuery] string? agentId,
        [FromQuery] string? departmentId,
        [FromQuery] string? customer,
        [FromQuery] string? email,
        [FromQuery] string? tags,
        CancellationToken ct)
    {
        // The export takes the same filters and limits as the search, minus free text and the
        // inbox filters. It is capped at the same 500 rows.
        var from = start ?? DateTime.UtcNow.AddDays(-30);
        var to = end ?? DateTime.UtcNow;

        var validationResult = ValidateSessionQuery(from, to, agentId, departmentId, customer, email, tags, null);
        if (validationResult != null)
            return validationResult;

        // The two nulls are filters the export does not offer. They are left unset.
        var sessions = await _sessions.SearchAsync(from, to, agentId, departmentId, customer, email, null, null, tags, MaxSearchResults, ct);
        var departments = await _departments.GetAllAsync(ct);
        var deptNamesById = departments.ToDictionary(d => d.DepartmentId, d => d.DepartmentName);

        var csv = new StringBuilder();
        csv.AppendLine("SessionId,BeginTime,Department,Agent,CustomerId,DisplayName,Email,Question,AgentRating,Tags");
        foreach (var s in sessions)
        {
            // Unknown or non-positive department ids export as an empty cell instead of being
            // omitted, so every row keeps ten columns.
            var dept = s.DepartmentId > 0 && deptNamesById.TryGetValue(s.DepartmentId, out var d) ? d : "";
            csv.Append(s.SessionId).Append(',')
               .Append(Csv(s.BeginTime.ToString("u"))).Append(',')
               .Append(Csv(dept)).Append(',')
               .Append(Csv(s.AgentUserId)).Append(',')
               .Append(Csv(s.CustomerId)).Append(',')
               .Append(Csv(s.DisplayName)).Append(',')
               .Append(Csv(s.Email)).Append(',')
               .Append(Csv(s.Question)).Append(',')
                .Append(s.AgentRating).Append(',')
               .Append(Csv(s.Tags))
               .AppendLine();
        }

        // Transcript exports are sensitive; don't let intermediaries or the browser keep a copy.
        Response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        Response.Headers.Pragma = "no-cache";
        Response.Headers.Expires = "0";
        Response.Headers.XContentTypeOptions = "nosniff";

        // The UTF-8 byte-order mark lets spreadsheet applications detect the encoding, so accented
        // names are not misread as a legacy code page.
        var bytes = Encoding.UTF8.GetPreamble()
            .Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
        return File(bytes, "text/csv; charset=utf-8", $"selrito-sessions-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv");
    }

    /// <summary>
    /// Every cell is quoted, and null becomes an empty quoted cell. For example, =SUM(A1) is
    /// written as "'=SUM(A1)" and a"b as "a""b".
    /// </summary>
    internal static string Csv(object? v)
    {
        var s = v?.ToString() ?? string.Empty;
        // Neutralize spreadsheet formulas (OWASP CSV-injection): prefix '=', '+', '-', '@'.
        if (StartsWithSpreadsheetFormula(s)) s = "'" + s;
        // Quote everything and double embedded quotes so commas/quotes/newlines are safe.
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>One conversation, opened — the details pane asks for this on every click: the
    /// listing's fields plus feedback, notes, the visitor's page context, the CSAT review, the
    /// merge pointer and the widget identity.</summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct)
    {
        // None has already been refused by the time the access value is mapped, so "consult"
        // covers every remaining level besides ReadOnly and Full.
        var s = await _sessions.GetByIdAsync(id, ct);
        if (s is null) return NotFound();

        var access = await _conversations.GetAccessAsync(User, s, ct);
        if (access == ConversationAccess.None) return Forbid();

        // The client's IP is network metadata about the visitor and may be personal, so it is
        // released only to an Admin.
        var canViewNetworkMetadata = User.IsInRole("Admin");

        // Inbox id to name and channel, the two answers an agent needs to see they are in a
        // channel rather than a web chat.
        var inboxes = await InboxLookupAsync(ct);
        var siteNames = await SiteLookupAsync(ct);

        // Access joins the report: the client panel branches on it (read-only, merged
        // banner, full takeover).
        var access_ = access == ConversationAccess.ReadOnly ? "readonly"
            : access == ConversationAccess.Full ? "full" : "consult";

        // Describes a conversation by its outcome: the status, priority and assignee an
        // agent (or a reporting caller) acts on — not the raw "no new messages" activity signal.
        return Ok(new
        {
            s.SessionId,
            s.BeginTime,
            s.DepartmentId,
            s.AgentUserId,
            s.CustomerId,
            s.DisplayName,
            s.Email,
            s.Question,
            s.AgentRating,
            FeedbackRating = s.FeedbackRating,
            FeedbackMessage = s.FeedbackMessage,
            FeedbackFlag = s.FeedbackFlag,
            s.Tags,
            s.InternalNotes,
            IPAddress = canViewNetworkMetadata ? s.IPAddress : null,
            PageUrl = SafeUrl.ForVisitorPageContext(s.PageUrl, 2048),
            Referrer = SafeUrl.ForVisitorPageContext(s.Referrer, 2048),
            PageTitle = s.PageTitle,
            Browser = s.Browser,
            Platform = s.Platform,
            Culture = s.Culture,
            s.ActiveTime,
            Status = ConversationState.EffectiveStatus(s),
            Priority = ConversationState.EffectivePriority(s),
            Assignee = ConversationState.EffectiveAssignee(s),
            s.SnoozedUntil,
            SlaBreaches = SplitKinds(s.SlaBreaches),
            Muted = s.Muted ?? false,
            CsatReviewNote = s.CsatReviewNote,
            CsatReviewedBy = s.CsatReviewedBy,
            CsatReviewedAt = s.CsatReviewedAt,
            Access = access_,
            s.MergedIntoId,
            s.MergedAt,
            s.MergedBy,
            Identity = WidgetIdentity.Parse(s.OAuthInfo) is { } identity
                ? new { status = identity.Status, id = identity.Identifier, enforced = identity.Enforced }
                : null,
            // The source answers both questions an agent has of a conversation: which inbox
            // it arrived on, and which channel it came in over. A web conversation has no
            // inbox — InboxId is null and Channel says "web". The orphaned case is its own
            // value rather than a silent "web", matching what the listing does.
            InboxId = s.InboxId,
            Channel = ChannelOf(s, inboxes),
            Inbox = s.InboxId is { } inboxId && inboxes.TryGetValue(inboxId, out var box) ? box.Name : null,
            TeamId = s.TeamId,
            // The site the visitor was on when this conversation opened — by id, so a rename
            // does not retell history, and by a name resolved now for display.
            SiteId = s.SiteId,
            Site = SiteNameOf(s.SiteId, siteNames)
        });
    }

    /// <summary>Saves an agent's internal notes on a conversation. Not a message — the visitor
    /// never sees them.</summary>
    [HttpPut("{id:int}/notes")]
    public async Task<IActionResult> SaveNotes(int id, [FromBody] NotesRequest request, CancellationToken ct)
    {
        // Full access is required here, so a read-only (merged) conversation answers 403 for
        // notes, not the 409 used by the other writes.
        if (request is null) return BadRequest(new { error = "Request body is required." });

        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        // Same test as the chat lifecycle and reassignment.
        var access = await _conversations.GetAccessAsync(User, session, ct);
        if (access != ConversationAccess.Full) return Forbid();

        session.InternalNotes = SessionNotes.Normalize(request.Notes);
        await _sessions.UpdateAsync(session, ct);
        // The audit entry records only whether notes were cleared or updated, never their text.
        await _audit.RecordAsync(HttpContext, "session.notes", id.ToString(), session.InternalNotes == null ? "cleared" : "updated", ct);
        return Ok(new { ok = true });
    }

    /// <summary>
    /// Suggested replies for the conversation's live state. Empty with Enabled false when the
    /// service is not configured — the panel then renders nothing.
    /// </summary>
    // Gated at the controller boundary rather than the service: a suggestion whose result
    // will be discarded never calls the model.
    [HttpGet("{id:int}/suggest-replies")]
    public async Task<IActionResult> SuggestReplies(int id, [FromServices] SelriTo.Infrastructure.AI.SuggestedReplyService suggestor, CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        // Entitlement is checked before the service's enabled flag. An unlicensed caller is
        // refused even when suggestions are switched off.
        var access = await _conversations.GetAccessAsync(User, session, ct);
        if (access != ConversationAccess.Full) return Forbid();

        // No feature gate registered: treated as full entitlement.
        var gate = HttpContext.RequestServices.GetService<SelriTo.Core.Licensing.IFeatureGate>();
        if (gate is not null)
        {
            var denied = Util.PaidFeatureResponse.Check(gate, SelriTo.Core.Licensing.PaidFeature.AiSuggest);
            if (denied is not null) return denied;
        }
        if (suggestor is null || !suggestor.IsEnabled)
            return Ok(new { suggestions = Array.Empty<string>(), enabled = false });

        var suggestions = await suggestor.SuggestAsync(id, ct);
        return Ok(new { suggestions, enabled = true });
    }

    /// <summary>
    /// Adds or removes one tag across many conversations in one request. Applies <c>Full</c>
    /// per conversation, so an agent who manages none of them touches none of them.
    /// </summary>
    [HttpPost("bulk-tag")]
    [Authorize]
    public async Task<IActionResult> BulkTag([FromBody] BulkTagRequest req, CancellationToken ct)
    {
        // The 200-row cap counts ids as sent, duplicates included. Each distinct id is processed
        // once.
        if (req is null) return BadRequest(new { error = "Request body is required." });
        if (req.SessionIds is null || req.SessionIds.Count == 0) return BadRequest(new { error = "sessionIds is required." });
        if (req.SessionIds.Count > 200) return BadRequest(new { error = "Up to 200 sessions per request." });

        var tag = req.Tag?.Trim() ?? string.Empty;
        var op = (req.Op ?? "add").Trim().ToLowerInvariant();
        string[] validOps = { "add", "remove", "set" };
        if (!validOps.Contains(op)) return BadRequest(new { error = $"op must be one of: {string.Join(", ", validOps)}." });
        // Only "set" accepts an empty tag; add and remove need a name.
        if (op != "set" && string.IsNullOrEmpty(tag)) return BadRequest(new { error = "tag is required for add/remove." });
        if (tag.Length > 40) return BadRequest(new { error = "tag must be 40 characters or fewer." });
        if (tag.IndexOfAny(new[] { ',', ';', '|', '\r', '\n' }) >= 0) return BadRequest(new { error = "tag must not contain comma, semicolon, pipe, or newline." });

        var updated = 0; var forbidden = 0; var notFound = 0;
        // A row that is patched into TooLong, is already as requested, or disappears mid-batch
        // counts toward none of the three totals.
        foreach (var id in req.SessionIds.Distinct())
        {
            var session = await _sessions.GetByIdAsync(id, ct);
            if (session is null) { notFound++; continue; }

            var access = await _conversations.GetAccessAsync(User, session, ct);
            if (access != ConversationAccess.Full) { forbidden++; continue; }

            if (await ApplyTagAsync(id, op, tag, ct) == TagOutcome.Changed) updated++;
        }

        // The audit detail carries counts and the tag's length, not the tag itself. Its sessions
        // figure is the raw count including duplicates.
        await _audit.RecordAsync(HttpContext, "session.bulk-tag", "sessions", $"op={op},updated={updated},sessions={req.SessionIds.Count},tagLength={tag.Length}", ct);
        return Ok(new { updated, forbidden, notFound });
    }

    [HttpGet("{id:int}/messages")]
    public async Task<IActionResult> GetMessages(int id, CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        var access = await _conversations.GetAccessAsync(User, session, ct);
        if (access == ConversationAccess.None) return Forbid();

        // Transcripts are capped at 1000 messages per request.
        var messages = await _messages.GetBySessionIdAsync(id, MaxTranscriptMessages, ct);

        // Delivery status only exists for channel conversations; a web conversation has none.
        var deliveries = session.InboxId is null || _channels is null
            ? new Dictionary<int, ChannelOutbox>()
            : await _channels.GetDeliveriesAsync(messages.Select(m => m.MessageId).ToList(), ct);

        return Ok(messages.Select(m => new
        {
            m.MessageId,
            m.MsgTime,
            m.MsgType,
            m.Sender,
            m.SenderId,
            m.Target,
            m.TargetId,
            m.Text,
            m.Html,
            // Inbound on a channel session is whatever the customer sent in.
            FromCustomer = session.InboxId is not null && m.SenderId == session.CustomerId,
            // Outbound deliveries only, lowercased — the same enum-as-string convention as statuses.
            Delivery = deliveries.TryGetValue(m.MessageId, out var delivered) ? delivered.Status.ToLowerInvariant() : null,
            // Why the delivery failed — shown only against a line that was not sent.
            DeliveryError = deliveries.TryGetValue(m.MessageId, out var refused) && refused.Status != "Sent" ? refused.LastError : null,
            // The structured shape for a channel render.
            m.Interactive
        }));
    }

    private static string Truncate(string value, int max) => value.Length > max ? value[..max] : value;

    [HttpPost("{id:int}/status")]
    public async Task<IActionResult> SetStatus(int id, [FromBody] StatusRequest request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        // Access is checked on a session loaded here. The service reloads it, so a conversation
        // deleted in between still ends as 404 below.
        if (await RequireFullAccessAsync(id, ct) is { } denied) return denied;

        // Closing is where data collection pays off: a configured attribute that is still
        // blank refuses the close, naming what to ask for. Resolved only — a snooze is a
        // pause, not a conclusion.
        if (ConversationState.NormalizeStatus(request.Status) == "resolved" && _attributes != null)
        {
            var missing = await _attributes.GetMissingForResolveAsync(id, ct);
            if (missing.Count > 0) return BadRequest(ConversationAttributeService.MissingError(missing));
        }

        var result = await _conversations.SetStatusAsync(id, request.Status, request.SnoozeUntil, HttpContext, ct, request.UntilReply);
        if (result.Error != null) return BadRequest(new { error = result.Error });
        if (result.Session is null) return NotFound();

        return Ok(StateOf(result.Session, result.Changed));
    }

    [HttpPost("{id:int}/priority")]
    public async Task<IActionResult> SetPriority(int id, [FromBody] PriorityRequest request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        if (await RequireFullAccessAsync(id, ct) is { } denied) return denied;

        var result = await _conversations.SetPriorityAsync(id, request.Priority, HttpContext, ct);
        if (result.Error != null) return BadRequest(new { error = result.Error });
        if (result.Session is null) return NotFound();

        return Ok(StateOf(result.Session, result.Changed));
    }

    [HttpPost("{id:int}/assign")]
    public async Task<IActionResult> Assign(int id, [FromBody] AssignRequest request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        if (await RequireFullAccessAsync(id, ct) is { } denied) return denied;

        // The assignee must be a real agent login, resolved to its canonical form. Empty
        // still unassigns.
        string? assigneeId = null;
        // Whitespace-only counts as empty and unassigns. Anything else must resolve, so a mistyped
        // login is a 400 instead of an assignment to nobody.
        if (!string.IsNullOrWhiteSpace(request.AssigneeId))
        {
            assigneeId = await ResolveAgentLoginAsync(request.AssigneeId, ct);
            if (assigneeId is null) return BadRequest(new { error = "No agent has that login." });
        }

        var result = await _conversations.AssignAsync(id, assigneeId, HttpContext, ct);
        if (result.Session is null) return NotFound();

        return Ok(StateOf(result.Session, result.Changed));
    }

    /// <summary>
    /// Moves a conversation to a team. <c>teamId: null</c> clears the team.
    /// An id that names no team is a 400, not a silent clear.
    /// </summary>
    [HttpPost("{id:int}/team")]
    public async Task<IActionResult> SetTeam(int id, [FromBody] TeamRequest request,
        [FromServices] ITeamRepository teams, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        if (await RequireFullAccessAsync(id, ct) is { } denied) return denied;

        string? teamName = null;
        // The team is checked before the conversation is reloaded. An unknown team is 400 even if
        // the conversation has since vanished.
        if (request.TeamId is { } newTeam)
        {
            var team = await teams.GetAsync(newTeam, ct);
            if (team is null) return BadRequest(new { error = "No team has that id." });
            teamName = team.Value.Item1.Name;
        }

        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        // Comparing ids makes a repeat request a no-op: nothing is written and nothing is audited.
        var changed = session.TeamId != request.TeamId;
        if (changed)
        {
            await teams.SetConversationTeamAsync(id, request.TeamId, ct);
            await _audit.RecordAsync(HttpContext, "conversation.team", id.ToString(),
                $"{session.TeamId?.ToString() ?? "none"}->{request.TeamId?.ToString() ?? "none"}", ct);
        }

        return Ok(new { sessionId = id, teamId = request.TeamId, team = teamName, changed });
    }

    /// <summary>
    /// Adds or removes one label. Labels are created in <c>/api/v1/labels</c>; this names one
    /// by its exact name, which is how the panel knows them.
    /// </summary>
    [HttpPost("{id:int}/labels")]
    public async Task<IActionResult> ChangeLabel(int id, [FromBody] LabelRequest request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        // The op is checked before access. A bad op is 400 even for a caller with no access to the
        // conversation.
        var op = (request.Op ?? "add").Trim().ToLowerInvariant();
        if (op is not ("add" or "remove")) return BadRequest(new { error = "op must be add or remove." });

        if (await RequireFullAccessAsync(id, ct) is { } denied) return denied;

        var label = await FindLabelAsync(request.Label, ct);
        if (label is null) return BadRequest(new { error = "No label has that name." });

        // The label's stored name is written, not the request's spelling, so "sales" and "Sales"
        // apply the same tag.
        var outcome = await ApplyTagAsync(id, op, label.Name, ct);
        if (outcome == TagOutcome.TooLong)
            return BadRequest(new { error = "This conversation already carries as many labels as fit." });
        if (outcome == TagOutcome.Changed)
            await _audit.RecordAsync(HttpContext, "conversation.label", id.ToString(), $"{op} {label.Name}", ct);

        // The session is reloaded to return the list as written. Tags is null if the row has gone
        // since.
        var session = await _sessions.GetByIdAsync(id, ct);
        return Ok(new { sessionId = id, changed = outcome == TagOutcome.Changed, tags = session?.Tags });
    }

    [HttpPost("bulk")]
    public async Task<IActionResult> Bulk([FromBody] BulkRequest req, CancellationToken ct)
    {
        if (req is null) return BadRequest(new { error = "Request body is required." });
        if (req.SessionIds is null || req.SessionIds.Count == 0)
            return BadRequest(new { error = "sessionIds is required." });
        if (req.SessionIds.Count > 200)
            return BadRequest(new { error = "Up to 200 sessions per request." });

        var action = (req.Action ?? string.Empty).Trim().ToLowerInvariant();

        // Validate the action and its value once, before touching any session. A bulk that
        // validated per row would fail identically for each and hide the one real reason behind
        // a wall of copies of it.
        string? preAssignee = null;
        ConversationLabel? label = null;
        switch (action)
        {
            // Only status and priority values are validated up front. Snooze rules and per-row
            // status errors come back from the service for each row.
            case "status":
                if (ConversationState.NormalizeStatus(req.Value) == null)
                    return BadRequest(new { error = $"value must be one of: {string.Join(", ", ConversationState.Statuses)}." });
                break;
            case "priority":
                if (ConversationState.NormalizePriority(req.Value) == null)
                    return BadRequest(new { error = $"value must be one of: {string.Join(", ", ConversationState.Priorities)}." });
                break;
            case "assign":
                // Resolved before the batch: every row is assigned the *same* login. Blank still unassigns.
                if (!string.IsNullOrWhiteSpace(req.Value))
                {
                    preAssignee = await ResolveAgentLoginAsync(req.Value, ct);
                    if (preAssignee is null) return BadRequest(new { error = "No agent has that login." });
                }
                break;
            case "label-add":
            case "label-remove":
                label = await FindLabelAsync(req.Value, ct);
                if (label is null) return BadRequest(new { error = "No label has that name." });
                break;
            default:
                return BadRequest(new { error = "action must be one of: status, priority, assign, label-add, label-remove." });
        }

        // A failure on one row never stops the batch. Failures are counted, and only the first
        // message is returned.
        var updated = 0; var unchanged = 0; var forbidden = 0; var notFound = 0;
        var failed = 0;
        string? firstError = null;

        // Each id is loaded and access-checked separately. A bulk can mix updated, forbidden and
        // missing rows in one answer.
        foreach (var id in req.SessionIds.Distinct())
        {
            var session = await _sessions.GetByIdAsync(id, ct);
            if (session is null) { notFound++; continue; }

            var access = await _conversations.GetAccessAsync(User, session, ct);
            if (access != ConversationAccess.Full) { forbidden++; continue; }

            string? error = null;
            bool changed;
            switch (action)
            {
                case "status":
                    // The close-time gate applies to a bulk close as well: the collection is not
                    // optional merely because several conversations are closing at once.
                    if (_attributes != null && ConversationState.NormalizeStatus(req.Value) == "resolved")
                    {
                        var missing = await _attributes.GetMissingForResolveAsync(id, ct);
                        if (missing.Count > 0)
                        {
                            error = $"#{id} needs {string.Join(", ", missing.Select(m => m.Label))} before it can be resolved";
                            changed = false;
                            // Breaking here skips the service call for this row only; later rows
                            // are still tried.
                            break;
                        }
                    }
                    var byStatus = await _conversations.SetStatusAsync(id, req.Value, req.SnoozeUntil, HttpContext, ct, req.UntilReply);
                    changed = byStatus.Changed; error = byStatus.Error; break;
                case "priority":
                    var byPriority = await _conversations.SetPriorityAsync(id, req.Value, HttpContext, ct);
                    changed = byPriority.Changed; error = byPriority.Error; break;
                case "assign":
                    // Assignment yields no per-row error, so an assign row is always either
                    // updated or unchanged.
                    changed = (await _conversations.AssignAsync(id, preAssignee, HttpContext, ct)).Changed; break;
                default:
                    var labelOutcome = await ApplyTagAsync(id, action == "label-add" ? "add" : "remove", label!.Name, ct);
                    if (labelOutcome == TagOutcome.TooLong) error = "Too many labels on this conversation.";
                    changed = labelOutcome == TagOutcome.Changed;
                    break;
            }

            if (error != null) { failed++; firstError ??= error; }
            else if (changed) updated++; else unchanged++;
        }

        // Only label bulks are audited here, and only when at least one row changed.
        if (label != null && updated > 0)
            await _audit.RecordAsync(HttpContext, "conversation.bulk-label", "sessions", $"{action} {label.Name},updated={updated}", ct);

        return Ok(new { updated, unchanged, forbidden, notFound, failed, firstError });
    }

    [HttpPost("{id:int}/mute")]
    public async Task<IActionResult> SetMuted(int id, [FromBody] MuteRequest request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        if (await RequireFullAccessAsync(id, ct) is { } denied) return denied;

        var result = await _conversations.SetMutedAsync(id, request.Muted, HttpContext, ct);
        if (result.Session is null) return NotFound();

        return Ok(new { sessionId = id, muted = result.Session.Muted ?? false, changed = result.Changed });
    }

    /// <summary>
    /// Saves a review note (≤2000) on a conversation's recorded CSAT rating. Saving a non-blank
    /// note stamps the reviewer and the time; a blank body clears the review.
    /// </summary>
    [HttpPut("{id:int}/csat-review")]
    [SelriTo.Web.Util.RequiresFeature(SelriTo.Core.Licensing.PaidFeature.CsatReviewCapture)]
    public async Task<IActionResult> SaveCsatReview(int id, [FromBody] CsatReviewRequest request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        // Reviewing the recorded rating is a report action: a caller with report access may
        // review any conversation, any other caller only one they have full access to.
        var canReport = Permissions.Can(User, "reports.view");
        // reports.view bypasses the per-conversation access check entirely. That is the only way a
        // caller without Full access can write here.
        if (!canReport && await _conversations.GetAccessAsync(User, session, ct) != ConversationAccess.Full)
            return Forbid();

        // A review presupposes a recorded rating.
        if (session.FeedbackRating is null or < 1 or > 5)
            return BadRequest(new { error = "This conversation has no CSAT rating to review." });

        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        // The limit applies after trimming, so surrounding whitespace does not count toward the
        // 2000.
        if (note?.Length > 2000)
            return BadRequest(new { error = "The review note must be 2000 characters or fewer." });

        var agentId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // Reviewer and time are set together with the note and cleared together with it, so a
        // cleared review leaves no stale stamp.
        var saved = await _sessions.PatchAsync(id, row =>
        {
            row.CsatReviewNote = note;
            row.CsatReviewedBy = note is null ? null : agentId;
            row.CsatReviewedAt = note is null ? null : DateTime.UtcNow;
            return true;
        }, ct);

        // PatchAsync yields null when the row is gone. The audit entry is still written and the
        // response then carries nulls.
        await _audit.RecordAsync(HttpContext, "csat.review", id.ToString(), note is null ? "cleared" : "saved", ct);
        return Ok(new
        {
            sessionId = id,
            csatReviewNote = saved?.CsatReviewNote,
            csatReviewedBy = saved?.CsatReviewedBy,
            csatReviewedAt = saved?.CsatReviewedAt
        });
    }

    /// <summary>
    /// Expands template variables in a drafted reply against this conversation, returning the
    /// text ready to place in the composer together with the variables it could not fill.
    /// Non-mutating: it reads the session and the signed-in agent and persists nothing, so the
    /// agent still reviews and edits what lands in the box before sending.
    /// </summary>
    [HttpPost("{id:int}/render-template")]
    public async Task<IActionResult> RenderTemplate(int id,
        [FromBody] RenderTemplateRequest request,
        CancellationToken ct)
    {
        // A missing body and a missing text both answer the same 400.
        if (request?.Text is null)
            return BadRequest(new { error = "text is required." });
        if (request.Text.Length > 8000)
            return BadRequest(new { error = "text is too long." });

        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        // A stranger's draft must not be expanded against this customer's details.
        var access = await _conversations.GetAccessAsync(User, session, ct);
        // Full access is required even though nothing is written, because the expansion reads the
        // customer's details.
        if (access != ConversationAccess.Full) return Forbid();

        // The signed-in agent's record, when their claim maps to one.
        var currentUser = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // An agent claim that maps to no user leaves agent null. Agent variables then come back in
        // the unresolved list.
        var agent = string.IsNullOrEmpty(currentUser)
            ? null
            : await _users.GetSampleUserByLoginAsync(currentUser, ct);

        // The formatting rule follows the inbox the conversation landed in.
        var channelType = session.InboxId is { } inboxId && _channels is not null
            ? (await _channels.GetInboxAsync(inboxId, ct))?.ChannelType
            : null;

        // The contact repository is optional and may be null here.
        var contacts = HttpContext.RequestServices.GetService<IContactRepository>();
        var values = await SelriTo.Web.Util.TemplateVariables.ValuesForAsync(session, agent, contacts, ct);
        var result = SelriTo.Web.Util.TemplateVariables.Render(
            request.Text, values, SelriTo.Web.Util.TemplateVariables.FormatFor(channelType));

        return Ok(new { text = result.Text, unresolved = result.Unresolved });
    }

    /// <summary>
    /// The conversation's SLA state: its policy by name, each target the policy sets — when it
    /// falls due, when it was met, and its standing — and the breaches recorded so far.
    /// </summary>
    [HttpGet("{id:int}/sla")]
    public async Task<IActionResult> GetSla(int id, CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        var access = await _conversations.GetAccessAsync(User, session, ct);
        if (access == ConversationAccess.None) return Forbid();

        // Without both services the reply has the same shape as a real one, so the panel needs no
        // special case.
        if (_sla == null || _automation == null)
            return Ok(new { policy = (string?)null, targets = Array.Empty<object>(), breaches = Array.Empty<object>() });

        var policies = await _sla.GetPoliciesAsync(ct);
        var policy = SlaPolicies.Select(policies, session);
        var targets = policy == null
            ? new List<SlaTarget>()
            : SlaPolicies.Evaluate(session,
                policy, policy.BusinessHoursOnly ? await _sla.GetScheduleForAsync(session, ct) : SlaSchedule.AlwaysOpen(),
                DateTime.UtcNow);
        var breaches = await _automation.GetBreachesAsync(id, ct);

        return Ok(new
        {
            policy = policy?.Name,
            targets = targets.Select(t => new
            {
                kind = t.Kind, minutes = t.Minutes, dueUtc = t.DueUtc, metAtUtc = t.MetAtUtc, state = t.State.ToString()
            }),
            breaches = breaches.Select(b => new { kind = b.Kind, dueAt = b.DueAt, detectedAt = b.DetectedAt, policy = b.PolicyName })
        });
    }

    // ---- Private notes -------------------------------------------------------------------
    // Agent-to-agent notes beside a conversation; the visitor never sees them.

    /// <summary>All private notes on a conversation.</summary>
    [HttpGet("{id:int}/private-notes")]
    public async Task<IActionResult> GetPrivateNotes(int id, CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        if (await _conversations.GetAccessAsync(User, session, ct) == ConversationAccess.None)
            return Forbid();

        var notes = await _conversationData.GetNotesAsync(id, ct);
        var me = User.FindFirstValue(ClaimTypes.NameIdentifier);
        return Ok(notes.Select(n => NoteDto(n, me)));
    }

    /// <summary>
    /// Appends a note. Each mentioned agent gets a live signal; the audit log records the
    /// write and the mention count, not the note's body.
    /// </summary>
    [HttpPost("{id:int}/private-notes")]
    public async Task<IActionResult> AddPrivateNote(int id, [FromBody] NoteRequest request, CancellationToken ct)
    {
        // The body is checked before anything is loaded. An invalid note is 400 whether or not the
        // conversation exists.
        var body = ConversationMentions.NormalizeBody(request?.Body);
        if (body is null)
            return BadRequest(new { error = "Note must be 1 to 4000 characters." });

        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        var access = await _conversations.GetAccessAsync(User, session, ct);
        if (access == ConversationAccess.None) return Forbid();

        // Like a reply or a close, a note belongs on the surviving conversation: a merged-away
        // one answers with the pointer.
        if (access == ConversationAccess.ReadOnly) return MergedConflict(session);

        var me = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty;

        // Mentions resolve against real agents, not free text, so a typed "@name" that names no
        // one is simply plain text.
        var roster = await _users.GetAllSampleUsersAsync(ct);
        var logins = roster.Select(u => u.LoginName).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l!);
        // Self-mentions are dropped, so an author never notifies themselves. Mentions keep the
        // roster's logins, not the typed casing.
        var mentioned = ConversationMentions.Resolve(body, logins)
            .Where(l => !string.Equals(l, me, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var note = await _conversationData.AddNoteAsync(new ConversationNote
        {
            SessionId = id,
            AuthorId = me,
            AuthorName = Truncate(User.FindFirstValue(ClaimTypes.Name) ?? me, 50),
            Body = body,
            CreatedAt = DateTime.UtcNow
        }, mentioned, ct);

        await _audit.RecordAsync(HttpContext, "conversation.note", id.ToString(),
            $"note={note.NoteId},mentions={mentioned.Count}", ct);

        // Each mentioned agent is told live, with a short snippet of the note.
        foreach (var login in mentioned)
            await _conversations.PushToAgentAsync(login, "MentionCreated", new
            {
                sessionId = id,
                noteId = note.NoteId,
                by = me,
                byName = note.AuthorName,
                displayName = session.DisplayName,
                preview = Truncate(body, 140)
            });

        // The activity feed is optional. When it is absent the note is still saved and mentions
        // are still pushed.
        var realtime = HttpContext.RequestServices.GetService<SelriTo.Web.Services.ConversationRealtime>();
        if (realtime != null)
            await realtime.PublishActivityAsync(session, "note", null, note.AuthorName, null);

        return Ok(new { note = NoteDto(note, me), mentioned });
    }

    /// <summary>
    /// Deletes a note. The author and an administrator may delete; any other signed-in caller is
    /// refused even when they can read the conversation.
    /// </summary>
    [HttpDelete("{id:int}/private-notes/{noteId:int}")]
    public async Task<IActionResult> DeletePrivateNote(int id, int noteId, CancellationToken ct)
    {
        var note = await _conversationData.GetNoteAsync(noteId, ct);
        // A note id under another conversation's route answers 404, so a note cannot be deleted
        // through a conversation the caller names at random.
        if (note is null || note.SessionId != id) return NotFound();

        var me = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // Only the author and the Admin role pass. Conversation access is not consulted, and
        // author matching ignores case.
        if (!User.IsInRole("Admin") && !string.Equals(note.AuthorId, me, StringComparison.OrdinalIgnoreCase))
            return Forbid();

        await _conversationData.DeleteNoteAsync(noteId, ct);
        await _audit.RecordAsync(HttpContext, "conversation.note.delete", id.ToString(), $"note={noteId}", ct);
        return Ok(new { ok = true });
    }

    /// <summary>
    /// isMine uses the same case-insensitive match on author id as the delete check, so the panel
    /// offers delete exactly where it would succeed.
    /// </summary>
    private static object NoteDto(ConversationNote n, string? me) => new
    {
        noteId = n.NoteId,
        conversationId = n.SessionId,
        authorId = n.AuthorId,
        authorName = n.AuthorName,
        body = n.Body,
        createdAt = n.CreatedAt,
        isMine = string.Equals(n.AuthorId, me, StringComparison.OrdinalIgnoreCase)
    };

    public record NotesRequest(string? Notes);
    public record CsatReviewRequest(string? Note);

    public sealed record RenderTemplateRequest(string? Text);

    /// <summary>
    /// A missing op defaults to "add" here and again in BulkTag.
    /// </summary>
    public record BulkTagRequest(List<int> SessionIds, string? Tag, string? Op = "add");     // op = add | remove | set

    public record StatusRequest(string? Status, DateTime? SnoozeUntil, bool UntilReply = false);

    public record PriorityRequest(string? Priority);

    public record AssignRequest(string? AssigneeId);

    /// <summary>TeamId null clears the conversation's team.</summary>
    public record TeamRequest(int? TeamId);

    public record LabelRequest(string? Label, string? Op);

    /// <summary>
    /// SnoozeUntil and UntilReply apply only to the status action and are shared by every row.
    /// </summary>
    public record BulkRequest(List<int> SessionIds, string? Action, string? Value, DateTime? SnoozeUntil, bool UntilReply = false);

    public record MuteRequest(bool Muted);

    public record NoteRequest(string? Body);

    /// <summary>What an <see cref="ApplyTagAsync"/> wrote.</summary>
    private enum TagOutcome { NotFound, Unchanged, Changed, TooLong }

    /// <summary>
    /// Reads and changes one tag on a session that the caller is already known to manage. The
    /// reload inside the patch is the point: between a check and a write another writer may
    /// have changed the tags, and composing against a stale snapshot would put a wrong list
    /// back — losing theirs, or resurrecting what they removed.
    /// </summary>
    private async Task<TagOutcome> ApplyTagAsync(int id, string op, string tag, CancellationToken ct)
    {
        // Stays Unchanged when the computed list equals the stored one. The patch then writes
        // nothing.
        var outcome = TagOutcome.Unchanged;
        var patched = await _sessions.PatchAsync(id, r =>
        {
            var next = SessionTags.Apply(r.Tags, op, tag);
            // The comparison is ordinal. A change that only differs in case counts as a change.
            if (string.Equals(r.Tags, next, StringComparison.Ordinal)) return false;
            // A list that would exceed the length cap is refused as TooLong and nothing is
            // written.
            if (next?.Length > MaxSearchResults) { outcome = TagOutcome.TooLong; return false; }
            r.Tags = next;
            outcome = TagOutcome.Changed;
            return true;
        }, ct);
        // A null from PatchAsync means no row, which overrides whatever the callback recorded.
        return patched == null ? TagOutcome.NotFound : outcome;
    }

    /// <summary>
    /// Returns null only for Full access, and otherwise the response to send: 404, 409 for a merged
    /// conversation, or 403.
    /// </summary>
    private async Task<IActionResult?> RequireFullAccessAsync(int id, CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        switch (await _conversations.GetAccessAsync(User, session, ct))
        {
            case ConversationAccess.ReadOnly:
                return MergedConflict(session);
            case ConversationAccess.Full:
                return null;
            default:
                return Forbid();
        }
    }

    /// <summary>
    /// An action on a merged-away conversation: still readable, never writable. 409 with a
    /// stable reason and the pointer — the panel answers it by following the pointer.
    /// </summary>
    private ObjectResult MergedConflict(SupportSession session) =>
        Conflict(new
        {
            error = $"This conversation was merged into #{session.MergedIntoId}; it is read-only. Continue there.",
            reason = "merged",
            mergedIntoId = session.MergedIntoId
        });

    /// <summary>
    /// Resolves an agent login to the canonical login (Sample_User.LoginName), or null when
    /// nobody has that login. Assignment is keyed by login, not by a display name.
    /// </summary>
    private async Task<string?> ResolveAgentLoginAsync(string raw, CancellationToken ct)
    {
        // Surrounding whitespace is ignored. Blank and over-long values resolve to nobody without
        // a lookup.
        var candidate = raw.Trim();
        // A value longer than 100 characters is never looked up.
        if (candidate.Length is 0 or > 100) return null;

        var user = await _users.GetSampleUserByLoginAsync(candidate, ct);
        // The stored LoginName is returned, so the saved assignee always has the record's own
        // casing.
        return string.IsNullOrWhiteSpace(user?.LoginName) ? null : user.LoginName;
    }

    /// <summary>
    /// Resolves a label name to the one label it means, or <c>null</c> when no label has that
    /// name. Compared case-insensitively, so <c>Sales</c> and <c>sales</c> name the same label.
    /// </summary>
    private async Task<ConversationLabel?> FindLabelAsync(string? name, CancellationToken ct)
    {
        // Blank names never match a label.
        if (string.IsNullOrWhiteSpace(name)) return null;

        var wanted = name.Trim();
        var labels = await _conversationData.GetLabelsAsync(ct);
        // If two labels differ only in case, the first one listed wins.
        return labels.FirstOrDefault(l => string.Equals(l.Name, wanted, StringComparison.OrdinalIgnoreCase));
    }

    private static object StateOf(SupportSession s, bool changed) => new
    {
        sessionId = s.SessionId,
        changed,
        status = ConversationState.EffectiveStatus(s),
        priority = ConversationState.EffectivePriority(s),
        assignee = ConversationState.EffectiveAssignee(s),
        snoozedUntil = s.SnoozedUntil
    };

    /// <summary>
    /// Validates inbox filter parameters.
    /// </summary>
    private IActionResult? ValidateInboxFilters(string? status, string? priority, string? assignee, string? sort)
    {
        // Status accepts "all" as well as the known values; priority has no "all".
        if (!string.IsNullOrWhiteSpace(status) && !string.Equals(status.Trim(), "all", StringComparison.OrdinalIgnoreCase)
            && ConversationState.NormalizeStatus(status) == null)
            return BadRequest(new { error = $"status must be one of: all, {string.Join(", ", ConversationState.Statuses)}." });

        if (!string.IsNullOrWhiteSpace(priority) && ConversationState.NormalizePriority(priority) == null)
            return BadRequest(new { error = $"priority must be one of: {string.Join(", ", ConversationState.Priorities)}." });

        if (IsTooLong(assignee, MaxFilterLength))
            return BadRequest(new { error = $"Filter values must be {MaxFilterLength} characters or fewer." });

        // Sort is compared trimmed and lowercased, matching how Search passes it on.
        if (!string.IsNullOrWhiteSpace(sort) && !ConversationQuery.Sorts.Contains(sort.Trim().ToLowerInvariant()))
            return BadRequest(new { error = $"sort must be one of: {string.Join(", ", ConversationQuery.Sorts)}." });

        return null;
    }

    // ---- CSV / input hardening helpers ----

    private static bool StartsWithSpreadsheetFormula(string? value) =>
        value is { Length: > 0 } && value[0] is '=' or '+' or '-' or '@';

    /// <summary>
    /// Parameters are positional: the first date is the start and the second the end, whichever
    /// local names the caller uses.
    /// </summary>
    private IActionResult? ValidateSessionQuery(
        DateTime from,
        DateTime to,
        string? agentId,
        string? departmentId,
        string? customer,
        string? email,
        string? tags,
        string? q)
    {
        // Equal start and end is allowed, giving an empty or instant window.
        if (to < from)
            return BadRequest(new { error = "End date must be greater than or equal to start date." });

        var range = to - from;
        // The comparison uses fractional days. Exactly 366 days passes, while 366.5 days is
        // refused.
        if (range.TotalDays > MaxSearchRangeDays)
            return BadRequest(new { error = $"Date range must be {MaxSearchRangeDays} days or less." });

        if (IsTooLong(agentId, MaxFilterLength)
            || IsTooLong(customer, MaxFilterLength)
            || IsTooLong(email, MaxFilterLength)
            || IsTooLong(tags, MaxFilterLength))
            return BadRequest(new { error = $"Filter values must be {MaxFilterLength} characters or fewer." });

        // The department filter must parse as an integer; its sign is not checked.
        if (!string.IsNullOrWhiteSpace(departmentId) && !int.TryParse(departmentId, out _))
            return BadRequest(new { error = "Department filter must be a numeric id." });

        if (IsTooLong(q, MaxFreeTextLength))
            return BadRequest(new { error = $"Search text must be {MaxFreeTextLength} characters or fewer." });

        return null;
    }

    /// <summary>
    /// Null is never too long, so an absent filter passes every length check.
    /// </summary>
    private static bool IsTooLong(string? value, int maxLength) => value?.Length > maxLength;

    /// <summary>
    /// Customer search is a "find by name" box: when the name is the only text filter it is
    /// matched exactly (see <see cref="ConversationQuery.CustomerExact"/>). With email, tag or
    /// free text alongside, the name keeps substring matching.
    /// </summary>
    private static bool ShouldUseExactCustomerLookup(
        string? customer,
        string? email,
        string? tag,
        string? q)
        => !string.IsNullOrWhiteSpace(customer)
           && string.IsNullOrWhiteSpace(email)
           && string.IsNullOrWhiteSpace(tag)
           && string.IsNullOrWhiteSpace(q);
}
