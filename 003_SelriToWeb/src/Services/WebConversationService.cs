/*
 * Runs support conversations that start on the website. It creates sessions from the widget form
 * or from a queued live-chat customer, stores visitor and team messages, and pages the thread back
 * to readers. It routes each agent reply to one outcome: seen live, emailed, kept, or refused.
 * Presence lives in a process-wide static map that MarkPresent writes and IsPresent reads, and it
 * decides whether a reply is emailed. Optional collaborators (bots, realtime, contact linker,
 * lifecycle hooks, mailer) are resolved from the service provider and skipped when not registered.
 */
using System.Collections.Concurrent;
using SelriTo.Core.Contacts;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Portal;
using SelriTo.Infrastructure.Email;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SelriTo.Web.Services;

/// <summary>
/// Everything about running a conversation that started on the website as an operator sees it. It
/// decides whether it is time to email the visitor and reuses the channel plumbing for that.
/// </summary>
public sealed class WebConversationService
{
    /// <summary>
    /// Page size that ReadAsync passes to GetMessagesAfterAsync, so a single read returns at most
    /// this many messages.
    /// </summary>
    public const int MaxThreadMessages = 100;

    /// <summary>After this long without a poll or a send the conversation counts as not open, and the next agent reply is also emailed.</summary>
    public static readonly TimeSpan PresenceWindow = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Static, so it is shared by every instance and request in the process, and it is held only in
    /// memory. After a restart every conversation counts as not open until its next MarkPresent.
    /// Keys are session ids and values are UTC times.
    /// </summary>
    private static readonly ConcurrentDictionary<int, DateTime> LastSeen = new();

    private readonly ISessionRepository _sessions;
    private readonly IWebFollowUpRepository _followUps;
    private readonly ISettingsRepository _settings;
    private readonly WidgetKeyStore _keys;
    private readonly ChatPortalService _portal;
    /// <summary>
    /// Used to resolve optional services at call time. Every lookup in this class null-checks the
    /// result, so a missing registration disables that feature instead of failing.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<WebConversationService> _logger;

    public WebConversationService(ISessionRepository sessions, IWebFollowUpRepository followUps, ISettingsRepository settings,
        WidgetKeyStore keys, ChatPortalService portal, IServiceProvider services, ILogger<WebConversationService> logger)
    {
        _sessions = sessions;
        _followUps = followUps;
        _settings = settings;
        _keys = keys;
        _portal = portal;
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Stamps the session with the current time. The stale sweep runs only once the map holds more
    /// than 5000 entries, and it removes only entries older than PresenceWindow, so the map can
    /// stay above 5000 while all entries are fresh. ConcurrentDictionary allows removing entries
    /// during its own enumeration.
    /// </summary>
    public static void MarkPresent(int sessionId)
    {
        LastSeen[sessionId] = DateTime.UtcNow;
        if (LastSeen.Count > 5000)
        {
            var cutoff = DateTime.UtcNow - PresenceWindow;
            foreach (var (id, seen) in LastSeen)
            {
                if (seen < cutoff)
                    LastSeen.TryRemove(id, out _);
            }
        }
    }

    /// <summary>
    /// Uses a strict comparison, so a session last seen 44 seconds ago is present and one seen
    /// exactly 45 seconds ago is not. A session never marked is not present.
    /// </summary>
    public static bool IsPresent(int sessionId) =>
        LastSeen.TryGetValue(sessionId, out var seen) && DateTime.UtcNow - seen < PresenceWindow;

    /// <summary>
    /// Signs the session id with the widget key and the current time. StartAsync asks for kind "w",
    /// and the emailed continue link uses "c".
    /// </summary>
    public async Task<string> TokenAsync(int sessionId, string kind, CancellationToken ct)
    {
        var key = await _keys.GetAsync(ct);
        return WebConversationTokens.ForSession(key, kind, sessionId, DateTime.UtcNow);
    }

    /// <summary>
    /// Accepts tokens of either kind. Returns null for an unreadable token, an unknown session, or
    /// a session that resolves to one with an InboxId. Resolving first means a token for a merged
    /// session lands on the surviving one.
    /// </summary>
    public async Task<SupportSession?> FromTokenAsync(string token, CancellationToken ct)
    {
        var sessionId = WebConversationTokens.ReadSession(await _keys.GetAsync(ct), token, DateTime.UtcNow, new[] { "w", "c" });
        if (sessionId is null)
            return null;

        var session = await ResolveAsync(sessionId.Value, ct);
        return session is null || session.InboxId.HasValue ? null : session;
    }

    /// <summary>
    /// Follows MergedIntoId for at most 5 hops. If a target row is missing, `?? session` keeps the
    /// current session, so the loop re-reads the same target until the hop limit. The result can
    /// therefore still carry MergedIntoId. Null comes back only when the first lookup finds
    /// nothing.
    /// </summary>
    public async Task<SupportSession?> ResolveAsync(int sessionId, CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(sessionId, ct);
        var hops = 0;
        while (session?.MergedIntoId is int mergedInto && hops < 5)
        {
            session = await _sessions.GetByIdAsync(mergedInto, ct) ?? session;
            hops++;
        }
        return session;
    }

    /// <summary>
    /// Order matters here. The session is created, then linked and hooked, then the bot is started,
    /// and only then does the first message go through AddVisitorMessageAsync. That ordering lets
    /// the started bot receive it through OnCustomerMessageAsync. A normalised email longer than 50
    /// characters is dropped, not cut like the other fields, and PageUrl is stored unclamped.
    /// </summary>
    public async Task<(SupportSession Session, string Token)> StartAsync(StartRequest request, AgentBot? bot, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var departmentId = await DepartmentIdAsync(request.Department, ct);
        var email = ContactRules.NormalizeEmail(request.Email);
        var session = new SupportSession
        {
            BeginTime = now,
            ActiveTime = now,
            DepartmentId = departmentId,
            AgentUserId = string.Empty,
            AssigneeId = string.Empty,
            CustomerId = Clamp(request.VisitorId, 50),
            DisplayName = Clamp(request.Name, 50),
            Email = email != null && email.Length <= 50 ? email : null,
            IPAddress = Clamp(request.Ip, 50),
            Culture = string.Empty,
            Platform = "Web",
            Browser = string.Empty,
            Question = Clamp(request.Message, 1000),
            PageUrl = request.PageUrl,
            Status = "open",
            AwaitingReplySince = now,
        };
        await _sessions.CreateAsync(session, ct);
        await AfterCreatedAsync(session, ct);

        if (bot is not null)
        {
            var bots = _services.GetService<AgentBotService>();
            if (bots != null)
                await bots.StartAsync(bot, session, ct);
        }

        // Passes the raw request text, not the 1000-character Question. AddVisitorMessageAsync
        // cleans it and stores nothing if the cleaned text is empty.
        await AddVisitorMessageAsync(session.SessionId, request.Message, ct);
        return (session, await TokenAsync(session.SessionId, "w", ct));
    }

    /// <summary>
    /// Keeps the queued customer's own BeginTime, and it starts no bot. The email is stored exactly
    /// as given, without normalising. Setting ResumeSessionId on the customer hands the new session
    /// id back to whoever holds that queue item.
    /// </summary>
    public async Task<(SupportSession Session, string Token)> StartFromQueueAsync(Core.Portal.LiveSupport.SupportCustomerItem customer, string? email, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var session = new SupportSession
        {
            BeginTime = customer.BeginTime,
            ActiveTime = now,
            DepartmentId = await DepartmentIdAsync(customer.Department, ct),
            AgentUserId = string.Empty,
            AssigneeId = string.Empty,
            CustomerId = Clamp(customer.Identity.UniqueId, 50),
            DisplayName = Clamp(string.IsNullOrWhiteSpace(customer.DisplayName) ? "Visitor" : customer.DisplayName, 50),
            Email = email,
            IPAddress = Clamp(customer.Identity.IPAddress ?? string.Empty, 50),
            Culture = Clamp(customer.Culture ?? string.Empty, 50),
            Platform = Clamp(customer.Platform ?? "Web", 50),
            Browser = Clamp(customer.Browser ?? string.Empty, 50),
            Question = customer.Question,
            CustomData = customer.CustomData,
            PageTitle = customer.PageTitle,
            PageUrl = customer.Url,
            Referrer = customer.Referrer,
            OAuthInfo = customer.OAuthInfo,
            Status = "open",
            AwaitingReplySince = now,
        };
        await _sessions.CreateAsync(session, ct);
        await AfterCreatedAsync(session, ct);

        if (!string.IsNullOrWhiteSpace(customer.Question))
            await AddVisitorMessageAsync(session.SessionId, customer.Question, ct);

        customer.ResumeSessionId = session.SessionId;
        return (session, await TokenAsync(session.SessionId, "w", ct));
    }

    /// <summary>
    /// Both steps are best-effort. Any failure other than cancellation is logged, and the
    /// already-created session stays. ContactId is assigned only on this in-memory object.
    /// </summary>
    private async Task AfterCreatedAsync(SupportSession session, CancellationToken ct)
    {
        try
        {
            var linker = _services.GetService<IContactLinker>();
            if (linker is not null)
                session.ContactId = await linker.LinkSessionAsync(session.SessionId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not link web conversation {SessionId} to a contact", session.SessionId);
        }

        try
        {
            var lifecycle = _services.GetService<IConversationLifecycle>();
            if (lifecycle is not null)
                await lifecycle.OnConversationCreatedAsync(session.SessionId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Conversation-created hooks failed for web conversation {SessionId}", session.SessionId);
        }
    }

    /// <summary>
    /// Returns 0 when the name is blank, no department repository is registered, or no name
    /// matches. Matching trims the input and ignores case, and the first match wins if names
    /// repeat.
    /// </summary>
    private async Task<int> DepartmentIdAsync(string? name, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name))
            return 0;

        var departments = _services.GetService<IDepartmentRepository>();
        if (departments is null)
            return 0;

        var all = await departments.GetAllAsync(ct);
        return all.FirstOrDefault(d => string.Equals(d.DepartmentName, name.Trim(), StringComparison.OrdinalIgnoreCase))?.DepartmentId ?? 0;
    }

    /// <summary>
    /// Resolves merges first so the message lands on the surviving session. It then stores the
    /// message, patches timestamps, runs hooks, notifies the bot, and publishes activity. Returns
    /// null for an unknown session or empty cleaned text.
    /// </summary>
    public async Task<SupportMessage?> AddVisitorMessageAsync(int sessionId, string text, CancellationToken ct)
    {
        var session = await ResolveAsync(sessionId, ct);
        if (session is null)
            return null;

        text = ChannelService.CleanText(text);
        if (text.Length == 0)
            return null;

        var now = DateTime.UtcNow;
        var message = await _followUps.AddMessageAsync(new SupportMessage
        {
            MsgTime = now,
            SessionId = session.SessionId,
            MsgType = "N",
            Sender = Clamp(session.DisplayName, 50),
            SenderId = session.CustomerId,
            Text = text,
        }, ct);

        await _sessions.PatchAsync(session.SessionId, row =>
        {
            row.ActiveTime = now;
            // `??=` keeps the earliest unanswered visitor time. With visitor messages at 10:00 and
            // 10:05 and no reply between them, the value stays 10:00 until a team message with
            // countsAsReply clears it.
            row.AwaitingReplySince ??= now;
            return true;
        }, ct);

        try
        {
            var lifecycle = _services.GetService<IConversationLifecycle>();
            if (lifecycle is not null)
                await lifecycle.OnVisitorMessageAsync(session.SessionId, ct, text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Conversation hooks failed for web conversation {SessionId}", session.SessionId);
        }

        // Unlike the hooks above, the bot call has no try/catch, so its exception reaches the
        // caller after the message is already stored.
        var bots = _services.GetService<AgentBotService>();
        if (bots != null)
            await bots.OnCustomerMessageAsync(session, message, ct);

        var realtime = _services.GetService<ConversationRealtime>();
        if (realtime != null)
        {
            // Re-reads the row so the published activity carries the patched times, falling back
            // to the in-memory session if the read returns null.
            var latest = await _sessions.GetByIdAsync(session.SessionId, ct);
            await realtime.PublishActivityAsync(latest ?? session, "message", text, session.DisplayName, null);
        }

        return message;
    }

    /// <summary>
    /// For interactive messages the stored Text is the interactive fallback text, not the given
    /// text. When countsAsReply is true, FirstAgentReplyAt is set only once and the awaiting-reply
    /// marker is cleared. The sender becomes the assigned agent only if no agent is set yet.
    /// </summary>
    public async Task<SupportMessage> AddTeamMessageAsync(SupportSession session, string senderId, string senderName, string text,
        string? html, InteractiveMessage? interactive, bool countsAsReply, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var message = await _followUps.AddMessageAsync(new SupportMessage
        {
            MsgTime = now,
            SessionId = session.SessionId,
            MsgType = "N",
            Sender = Clamp(senderName, 50),
            SenderId = Clamp(senderId, 50),
            Text = interactive is not null ? interactive.FallbackText() : text,
            Html = html,
            Interactive = interactive?.ToJson(),
        }, ct);

        await _sessions.PatchAsync(session.SessionId, row =>
        {
            row.ActiveTime = now;
            if (countsAsReply)
            {
                row.FirstAgentReplyAt ??= now;
                row.AwaitingReplySince = null;
                if (string.IsNullOrEmpty(row.AgentUserId))
                    row.AgentUserId = Clamp(senderId, 50);
            }
            return true;
        }, ct);

        return message;
    }

    /// <summary>
    /// A negative `after` is treated as 0. Messages with neither text nor HTML are left out. A
    /// message counts as from the visitor when its SenderId equals the session's CustomerId, and
    /// the visitor's SenderId is withheld. HTML is sanitised on every read, and times are marked
    /// UTC.
    /// </summary>
    public async Task<IReadOnlyList<ThreadMessage>> ReadAsync(SupportSession session, int after, CancellationToken ct)
    {
        var messages = await _followUps.GetMessagesAfterAsync(session.SessionId, Math.Max(0, after), MaxThreadMessages, ct);
        return messages
            .Where(m => !string.IsNullOrEmpty(m.Text) || !string.IsNullOrEmpty(m.Html))
            .Select(m =>
            {
                var fromVisitor = m.SenderId == session.CustomerId;
                return new ThreadMessage(
                    m.MessageId,
                    m.Sender ?? "",
                    fromVisitor ? null : m.SenderId,
                    fromVisitor,
                    m.Text,
                    string.IsNullOrEmpty(m.Html) ? null : ChatHtmlSanitizer.Sanitize(m.Html),
                    m.Interactive,
                    DateTime.SpecifyKind(m.MsgTime, DateTimeKind.Utc));
            })
            .ToList();
    }

    /// <summary>
    /// The checks run in order. A non-web session or one in a live chat is refused before anything
    /// is stored. Otherwise the bot is handed off, the reply is stored as a counted reply, and
    /// activity is published. The result is Delivered if the visitor is present; otherwise it is
    /// Stored with the reason from WhyNotEmailAsync, Emailed on a successful send, or Stored if the
    /// send fails.
    /// </summary>
    public async Task<ReplyResult> AgentReplyAsync(SupportSession session, string agentId, string agentName, string text,
        StoredAttachment? attachment, InteractiveMessage? interactive, string? requestBase, CancellationToken ct)
    {
        if (session.InboxId.HasValue)
            return new ReplyResult(ReplyOutcome.Refused, null, "not a web conversation");

        if (_portal.IsLiveSession(session.SessionId))
            return new ReplyResult(ReplyOutcome.Refused, null, "The visitor is in a live chat right now: answer them in Live Chat.");

        var bots = _services.GetService<AgentBotService>();
        if (bots != null)
            await bots.HandOffAsync(session.SessionId, agentName + " replied", false, ct);

        text = ChannelService.CleanText(text);
        var html = attachment == null ? null : ChannelMediaStore.AnchorHtml(attachment);
        var message = await AddTeamMessageAsync(session, agentId, agentName, text, html, interactive, true, ct);
        // For an interactive reply this is the fallback text, so the realtime feed and the email
        // show what was actually stored.
        var written = message.Text ?? text;

        var realtime = _services.GetService<ConversationRealtime>();
        if (realtime != null)
        {
            var latest = await _sessions.GetByIdAsync(session.SessionId, ct);
            await realtime.PublishActivityAsync(latest ?? session, "reply", written, agentName, null);
        }

        // A present visitor gets no email, even when email continuity is on.
        if (IsPresent(session.SessionId))
            return new ReplyResult(ReplyOutcome.Delivered, message.MessageId, "The visitor has the conversation open and sees it now.");

        var whyNot = await WhyNotEmailAsync(session, ct);
        if (whyNot != null)
            return new ReplyResult(ReplyOutcome.Stored, message.MessageId, whyNot);

        var emailed = await EmailReplyAsync(session, agentName, written, attachment, requestBase, ct);
        return emailed
            ? new ReplyResult(ReplyOutcome.Emailed, message.MessageId, "Emailed to " + session.Email + ".")
            : new ReplyResult(ReplyOutcome.Stored, message.MessageId, "Kept in the conversation, but the email could not be sent (check Settings > Email).");
    }

    /// <summary>
    /// Returns null when an email may be sent; otherwise it returns a text the operator can read.
    /// Checks run in order: the continuity setting, then a usable address, then the opt-out list.
    /// </summary>
    public async Task<string?> WhyNotEmailAsync(SupportSession session, CancellationToken ct)
    {
        var continuity = WidgetBehaviour.ParseContinuity(await _settings.LoadSettingAsync("Widget.EmailContinuity", ct));
        if (!continuity.Enabled)
            return "Kept in the conversation. Email follow-up is off (Widget Builder > Email continuity), so the visitor sees it only if they come back.";

        var email = ContactRules.NormalizeEmail(session.Email);
        if (email == null)
            return "Kept in the conversation. The visitor left no email address, so they see it only if they come back.";

        if (await _followUps.IsOptedOutAsync(email, ct))
            return "Kept in the conversation. The visitor unsubscribed from email replies.";

        return null;
    }

    /// <summary>
    /// Returns false without sending when no mailer is registered or configured, or no public base
    /// URL is known. Each send gets a fresh "c" continue token, an unsubscribe token for the
    /// address, and a unique Message-ID whose host comes from the base URL.
    /// </summary>
    private async Task<bool> EmailReplyAsync(SupportSession session, string agentName, string text, StoredAttachment? attachment,
        string? requestBase, CancellationToken ct)
    {
        var mailer = _services.GetService<TranscriptEmailService>();
        if (mailer is null || !await mailer.IsConfiguredAsync(ct))
            return false;

        var email = ContactRules.NormalizeEmail(session.Email);
        var baseUrl = await PublicBaseAsync(requestBase, ct);
        if (baseUrl == null)
            return false;

        var key = await _keys.GetAsync(ct);
        var continueUrl = baseUrl + "/widget/popout.html#continue=" + WebConversationTokens.ForSession(key, "c", session.SessionId, DateTime.UtcNow);
        var unsubscribeUrl = baseUrl + "/api/v1/email-optout?t=" + WebConversationTokens.ForUnsubscribe(key, email, DateTime.UtcNow);
        var host = Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri.Host : "selrito.local";
        var messageId = $"<selrito.web.{session.SessionId}.{Guid.NewGuid():N}@{host}>";
        // These headers offer one-click unsubscribe pointing at the same link shown in the email
        // body.
        var headers = new Dictionary<string, string>
        {
            ["Message-ID"] = messageId,
            ["List-Unsubscribe"] = "<" + unsubscribeUrl + ">",
            ["List-Unsubscribe-Post"] = "List-Unsubscribe=One-Click",
        };

        var siteName = await _settings.LoadSettingAsync("SiteName", ct);
        var attachmentUrl = attachment == null ? null : baseUrl + attachment.RelativeUrl;
        var html = WebFollowUpEmail.Html(agentName, text, attachment?.FileName, attachmentUrl, continueUrl, unsubscribeUrl);
        // Reply-To is set only when the SupportEmail setting is non-blank.
        var replyTo = (await _settings.LoadSettingAsync("SupportEmail", ct))?.Trim();

        var sent = await mailer.SendHtmlAsync(email, WebFollowUpEmail.Subject(session.Question, siteName), html, ct,
            string.IsNullOrWhiteSpace(replyTo) ? null : replyTo, headers, null);

        // The Message-ID is recorded only after a successful send, so TryThreadInboundEmailAsync
        // can later match a reply that references it. A failure to record is logged and does not
        // change the returned result.
        if (sent)
        {
            try
            {
                await _followUps.AddThreadAsync(new WebChatEmailThread
                {
                    MessageId = EmailThreading.NormalizeMessageId(messageId),
                    SessionId = session.SessionId,
                    Email = email,
                    CreatedAt = DateTime.UtcNow,
                }, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not record follow-up email thread for conversation {SessionId}", session.SessionId);
            }
        }

        return sent;
    }

    /// <summary>
    /// A configured public base wins over the request's base. The result is trimmed and loses
    /// trailing slashes, so appended paths such as "/widget/popout.html" do not double the slash.
    /// Returns null when both are blank.
    /// </summary>
    public async Task<string?> PublicBaseAsync(string? requestBase, CancellationToken ct)
    {
        var channels = _services.GetService<ChannelService>();
        var configured = channels == null ? null : await channels.GetPublicBaseAsync(ct);
        var baseUrl = configured ?? requestBase;
        return string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Returns null when sender verification failed, no reference candidates exist, no recorded
    /// thread matches, or the normalised From address differs from the recorded one. A blank body
    /// falls back to the subject. The returned id is that of the session that stored the message,
    /// which may differ from the thread's id after a merge.
    /// </summary>
    public async Task<int?> TryThreadInboundEmailAsync(InboundEmailFields fields, CancellationToken ct)
    {
        if (fields.Verification == SenderVerification.Fail || fields.ThreadCandidates.Count == 0)
            return null;

        var thread = await _followUps.FindThreadAsync(fields.ThreadCandidates, ct);
        if (thread is null)
            return null;

        if (!string.Equals(ContactRules.NormalizeEmail(fields.FromAddress), thread.Email, StringComparison.Ordinal))
        {
            _logger.LogWarning("An email referenced web conversation {SessionId} but came from another address; not threaded.", thread.SessionId);
            return null;
        }

        var body = string.IsNullOrWhiteSpace(fields.Body) ? fields.Subject : fields.Body;
        var message = await AddVisitorMessageAsync(thread.SessionId, body, ct);
        return message?.SessionId;
    }

    /// <summary>
    /// Null becomes empty, then the value is trimmed and cut to max characters. For example, a
    /// 60-character name keeps its first 50.
    /// </summary>
    private static string Clamp(string? value, int max)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length > max ? trimmed.Substring(0, max) : trimmed;
    }

    public sealed record StartRequest(string VisitorId, string Name, string Email, string Department, string Message, string PageUrl, string Ip);

    /// <summary>
    /// SenderId is null on visitor messages, because ReadAsync withholds it.
    /// </summary>
    public sealed record ThreadMessage(int Id, string Sender, string? SenderId, bool FromVisitor, string? Text, string? Html, string? Interactive, DateTime Time);

    public sealed record ReplyResult(ReplyOutcome Outcome, int? MessageId, string Detail);

    /// <summary>
    /// Delivered means the visitor is seen as present, Emailed means the mailer accepted the
    /// message, Stored means it was kept in the thread only, and Refused means nothing was stored.
    /// </summary>
    public enum ReplyOutcome
    {
        Delivered = 0,
        Emailed = 1,
        Stored = 2,
        Refused = 3,
    }
}
