/*
 * Runs a list of rule actions against one conversation, one at a time, and turns each into an
 * ActionOutcome with a success flag and a short detail. ExecuteAsync loops over the actions and
 * passes each to ExecuteOneAsync. That method switches on the action type and calls the
 * conversation, repository, channel, mail, notifier or triage services. Message and note text is
 * first rendered by AutomationRules.Render and then by RenderVariablesAsync. Messages reach the
 * visitor through DeliverToVisitorAsync, which replies through a channel or pushes to live chat
 * connections and logs the message. ActionRunOptions.IsRule decides the sender, whether a message
 * counts as an agent reply, and whether resolving checks required fields.
 */
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>
/// Carries out the actions of an automation rule, or of a manual run, on
/// one conversation. Each action reports its own outcome. A message sent
/// by a rule is logged as an automated one, not as one a person sent.
/// </summary>
public sealed class AutomationActionExecutor
{
    /// <summary>
    /// Display name for messages sent by a rule and by SendAutomatedMessageAsync; the matching
    /// sender id is the literal "automation".
    /// </summary>
    public const string AutomatedSenderName = "Auto-reply";

    private readonly ConversationService _conversations;
    private readonly IConversationRepository _conversationData;
    private readonly ISessionRepository _sessions;
    private readonly IUserRepository _users;
    private readonly IDepartmentRepository _departments;
    private readonly ICannedResponseRepository _canned;
    private readonly IMessageRepository _messages;
    private readonly ConversationAttributeService _attributes;
    private readonly ChatPortalService _portal;
    private readonly AuditLogService _audit;
    /// <summary>
    /// The actions that need _notifier, _mail, _channels or _triage check for null and report a
    /// failure instead of throwing; a null _inboxes leaves customer messages in plain text format.
    /// </summary>
    private readonly ChatApiNotificationService? _notifier;
    private readonly SelriTo.Infrastructure.Email.TranscriptEmailService? _mail;
    private readonly SelriTo.Web.Channels.ChannelService? _channels;
    private readonly IContactRepository? _contacts;
    private readonly IChannelRepository? _inboxes;
    private readonly Microsoft.Extensions.Logging.ILogger<AutomationActionExecutor> _logger;
    private readonly Web.Services.Ai.AiTriageService? _triage;

    public AutomationActionExecutor(
        ConversationService conversations,
        IConversationRepository conversationData,
        ISessionRepository sessions,
        IUserRepository users,
        IDepartmentRepository departments,
        ICannedResponseRepository canned,
        IMessageRepository messages,
        ConversationAttributeService attributes,
        ChatPortalService portal,
        AuditLogService audit,
        Microsoft.Extensions.Logging.ILogger<AutomationActionExecutor> logger,
        ChatApiNotificationService? notifier = null,
        SelriTo.Infrastructure.Email.TranscriptEmailService? mail = null,
        SelriTo.Web.Channels.ChannelService? channels = null,
        IContactRepository? contacts = null,
        IChannelRepository? inboxes = null,
        Web.Services.Ai.AiTriageService? triage = null)
    {
        _triage = triage;
        _contacts = contacts;
        _inboxes = inboxes;
        _channels = channels;
        _conversations = conversations;
        _conversationData = conversationData;
        _sessions = sessions;
        _users = users;
        _departments = departments;
        _canned = canned;
        _messages = messages;
        _attributes = attributes;
        _portal = portal;
        _audit = audit;
        _logger = logger;
        _notifier = notifier;
        _mail = mail;
    }

    /// <summary>
    /// Actions run in list order, and the result holds one outcome per action in the same order, so
    /// a caller can pair them by index. Cancellation escapes and ends the whole run. Any other
    /// exception becomes a failed outcome; for example, an assign_department whose value is not a
    /// number throws in int.Parse and is reported as "failed unexpectedly".
    /// </summary>
    public async Task<List<ActionOutcome>> ExecuteAsync(
        int sessionId, IReadOnlyList<Core.Automation.RuleAction> actions,
        ActionRunOptions options, CancellationToken ct = default)
    {
        List<ActionOutcome> outcomes = new List<ActionOutcome>();
        foreach (Core.Automation.RuleAction action in actions)
        {
            try
            {
                outcomes.Add(await ExecuteOneAsync(sessionId, action, options, ct));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One action going wrong must not stop the rest.
                _logger.LogWarning(ex, "Automation action {Type} failed on session {SessionId}",
                    action.Type, sessionId);
                outcomes.Add(new ActionOutcome(action.Type, false, "failed unexpectedly"));
            }
        }
        return outcomes;
    }

    private async Task<ActionOutcome> ExecuteOneAsync(
        int sessionId, Core.Automation.RuleAction a, ActionRunOptions o, CancellationToken ct)
    {
        // The HTTP context may be null for background runs; it is passed on to the conversation
        // service calls, and AuditAsync picks how to record based on it.
        var http = o.Http;
        switch (a.Type)
        {
            case "assign_agent":
                // A missing value is looked up as an empty login, and a user without a login name
                // counts as not found, so the conversation is left untouched.
                var user = await _users.GetSampleUserByLoginAsync(a.Value ?? "", ct);
                if (string.IsNullOrWhiteSpace(user?.LoginName))
                    return Fail(a, "no agent has the login '" + a.Value + "'");
                var assigned = await _conversations.AssignAsync(sessionId, user.LoginName, http, ct);
                // A null session means the conversation vanished; Changed being false means it
                // already had this assignee, which still counts as success.
                return assigned.Session == null ? Gone(a)
                    : Ok(a, assigned.Changed ? "assigned to " + user.LoginName
                                             : "already " + user.LoginName + "'s");

            case "unassign":
                var unassigned = await _conversations.AssignAsync(sessionId, null, http, ct);
                return unassigned.Session == null ? Gone(a)
                    : Ok(a, unassigned.Changed ? "unassigned" : "already unassigned");

            case "assign_department":
                // The value must be a department id written as an integer; anything else throws
                // here and is caught in ExecuteAsync.
                int deptId = int.Parse(a.Value);
                var dept = await _departments.GetByIdAsync(deptId, ct);
                if (dept == null)
                    return Fail(a, $"department #{deptId} no longer exists");
                // Only a real move is audited, so running the rule again on a conversation already
                // in this department adds no audit entry.
                bool changed = await _conversations.SetDepartmentAsync(sessionId, deptId, ct);
                if (changed)
                    await AuditAsync(o, "conversation.department", sessionId, dept.DepartmentName, ct);
                return Ok(a, changed ? "moved to " + dept.DepartmentName : "already in " + dept.DepartmentName);

            case "add_label":
            case "remove_label":
                var labels = await _conversationData.GetLabelsAsync(ct);
                // The match ignores case, and the label's stored Name is what gets applied, so
                // "urgent" in a rule adds the existing "Urgent" label.
                var label = labels.FirstOrDefault(l =>
                    string.Equals(l.Name, a.Value, StringComparison.OrdinalIgnoreCase));
                // A deleted label is reported, not revived.
                if (label == null)
                    return Fail(a, "no label is called '" + a.Value + "'");
                string labelOp = a.Type == "add_label" ? "add" : "remove";
                var lr = await _conversations.ChangeLabelAsync(sessionId, labelOp, label.Name, http, ct);
                // Any outcome other than the three named ones is reported as a success that
                // changed nothing, for example adding a label the conversation already has.
                return lr switch
                {
                    ConversationService.LabelOutcome.NotFound => Gone(a),
                    ConversationService.LabelOutcome.TooLong =>
                        Fail(a, "the conversation carries as many labels as fit"),
                    ConversationService.LabelOutcome.Changed =>
                        Ok(a, (labelOp == "add" ? "added" : "removed") + " " + label.Name),
                    _ => Ok(a, label.Name + " " + (labelOp == "add" ? "already present" : "was not there")),
                };

            case "set_priority":
                var pr = await _conversations.SetPriorityAsync(sessionId, a.Value, http, ct);
                // The service's error text becomes the failure detail; after that, a null session
                // means the conversation is gone.
                if (pr.Error != null) return Fail(a, pr.Error);
                return pr.Session == null ? Gone(a) : Ok(a, "priority " + a.Value);

            case "set_status":
                // A person resolving by hand still has to fill in the
                // required fields; a rule resolving unattended does not.
                if (a.Value == "resolved" && !o.IsRule)
                {
                    var missing = await _attributes.GetMissingForResolveAsync(sessionId, ct);
                    if (missing.Count > 0)
                        return Fail(a, "fill in " + string.Join(", ",
                            missing.Select(m => m.Label)) + " before resolving");
                }
                // The snooze length comes from Extra in minutes: Extra "90" snoozes until 90
                // minutes after the current UTC time. Any other status, or an Extra that is not an
                // integer, passes null.
                DateTime? until = a.Value == "snoozed"
                                  && int.TryParse(a.Extra, out int mins)
                    ? DateTime.UtcNow.AddMinutes(mins) : null;
                var sr = await _conversations.SetStatusAsync(sessionId, a.Value, until, http, ct);
                if (sr.Error != null) return Fail(a, sr.Error);
                return sr.Session == null ? Gone(a)
                    : Ok(a, sr.Changed ? "status " + a.Value : "already " + a.Value);

            case "send_message":
            case "send_canned_response":
                var chatSession = await _sessions.GetByIdAsync(sessionId, ct);
                if (chatSession == null) return Gone(a);

                string text;
                if (a.Type == "send_canned_response")
                {
                    // Value is the canned response id. A response with an AgentUserId is refused
                    // unless that id matches the actor, ignoring case; one without an owner is
                    // usable by anyone.
                    var canned = await _canned.GetByIdAsync(int.Parse(a.Value), ct);
                    if (canned == null || (canned.AgentUserId is string cs
                        && !string.Equals(cs, o.Actor, StringComparison.OrdinalIgnoreCase)))
                        return Fail(a, "canned response #" + a.Value + " is gone or not shared with the team");
                    text = canned.Body;
                }
                else
                    text = a.Value;

                // Rendering happens in two passes: first the visitor's name, email and session id,
                // then the template variables in the channel's format. Names the second pass
                // cannot fill are listed in the outcome by Unfilled.
                var rendered = await RenderVariablesAsync(chatSession,
                    Core.Automation.AutomationRules.Render(text, chatSession.DisplayName, chatSession.Email, sessionId),
                    o, true, ct);
                // A rule sends as "automation" under AutomatedSenderName and does not count as an
                // agent reply; a manual run sends as the acting person and does count.
                string sid = o.IsRule ? "automation" : o.Actor;
                string sname = o.IsRule ? AutomatedSenderName : o.ActorName;
                string? sent = await DeliverToVisitorAsync(chatSession, rendered.Text, sid, sname, !o.IsRule, ct);
                return sent == null ? Ok(a, "message sent" + Unfilled(rendered)) : Fail(a, sent);

            case "add_note":
                var noteSession = await _sessions.GetByIdAsync(sessionId, ct);
                if (noteSession == null) return Gone(a);
                var nbody = await RenderVariablesAsync(noteSession,
                    Core.Automation.AutomationRules.Render(a.Value, noteSession.DisplayName, noteSession.Email, sessionId),
                    o, false, ct);
                string noteBody = nbody.Text;
                // Notes render in plain text and pass no mentions, which the audit entry records
                // as mentions=0. Author fields are cut to 50 characters and the body to 4000.
                var added = await _conversationData.AddNoteAsync(new Core.Domain.ConversationNote
                {
                    SessionId = sessionId,
                    AuthorId = Clamp(o.Actor, 50),
                    AuthorName = Clamp(o.ActorName, 50),
                    Body = Clamp(noteBody, 4000),
                    CreatedAt = DateTime.UtcNow,
                }, Array.Empty<string>(), ct);
                await AuditAsync(o, "conversation.note", sessionId, $"note={added.NoteId},mentions=0", ct);
                return Ok(a, "note added");

            case "send_webhook":
                if (_notifier == null) return Fail(a, "webhooks are not available");
                var hookSession = await _sessions.GetByIdAsync(sessionId, ct);
                if (hookSession == null) return Gone(a);
                // Value is the target URL; the body is built by Payload from the session and the
                // rule name.
                await _notifier.NotifyUrlAsync(a.Value, "AUTOMATION_RULE", Payload(hookSession, o));
                return Ok(a, "webhook queued");

            case "send_email":
                // A missing mail service and one that reports itself as unconfigured give the same
                // failure, before the session is even loaded.
                if (_mail == null || !await _mail.IsConfiguredAsync(ct))
                    return Fail(a, "SMTP is not configured");
                var s = await _sessions.GetByIdAsync(sessionId, ct);
                if (s == null) return Gone(a);
                // With no rule name, as in a manual run, the subject reads for example "[SelriTo]
                // Automation: conversation #42".
                string subject = $"[SelriTo] {o.RuleName ?? "Automation"}: conversation #{sessionId}";
                // Value is the recipient address; Extra is an optional paragraph placed above the
                // details.
                bool mailed = await _mail.SendHtmlAsync(a.Value, subject, EmailBody(s, o, a.Extra), ct);
                return mailed ? Ok(a, "emailed " + a.Value) : Fail(a, "the email could not be sent");

            case "mute_conversation":
            case "unmute_conversation":
                var mr = await _conversations.SetMutedAsync(sessionId, a.Type == "mute_conversation", http, ct);
                return mr.Session == null ? Gone(a)
                    : Ok(a, a.Type == "mute_conversation" ? "muted" : "unmuted");

            case "ai_classify":
                if (_triage == null) return Fail(a, "skipped: AI triage is not available on this server");
                var aiSession = await _sessions.GetByIdAsync(sessionId, ct);
                if (aiSession == null) return Gone(a);
                // The source tag is "r" plus the rule id, for example "r7", or "manual" when the
                // options carry no rule id.
                string src = o.RuleId is int rid ? $"r{rid}" : "manual";
                var aiSettings = Core.AI.AiTriage.ParseSettings(a.Value, a.Extra);
                var queued = await _triage.TryEnqueueAsync(new Web.Services.Ai.AiTriageJob(
                    sessionId, src, aiSettings, o.MessageText, o.Actor, o.RuleName), ct);
                // Only the status "skipped" counts as a failure; any other status from
                // TryEnqueueAsync is a success that carries its detail.
                return queued.Status == "skipped"
                    ? Fail(a, "skipped: " + queued.Detail)
                    : Ok(a, queued.Detail);

            default:
                // An unrecognised type becomes a failed outcome rather than an exception, so the
                // remaining actions still run.
                return Fail(a, "unknown action");
        }
    }

    /// <summary>
    /// Fills in the variables of an automated message or note. The agent
    /// is the conversation's assignee when a rule runs, the actor
    /// otherwise. For a message to the customer the format is the
    /// channel's.
    /// </summary>
    private async Task<Web.Util.TemplateVariables.Result> RenderVariablesAsync(
        Core.Domain.SupportSession session, string text, ActionRunOptions o, bool forCustomer, CancellationToken ct)
    {
        // Text without "{{" cannot contain template variables, so it is returned as is with
        // nothing unresolved, which skips the user, inbox and contact lookups.
        if (!text.Contains("{{", StringComparison.Ordinal))
            return new Web.Util.TemplateVariables.Result(text, Array.Empty<string>());

        string? assignee = o.IsRule ? Core.Conversations.ConversationState.EffectiveAssignee(session) : o.Actor;
        var agent = string.IsNullOrEmpty(assignee) ? null : await _users.GetSampleUserByLoginAsync(assignee, ct);

        var format = Web.Util.TemplateFormat.Text;
        // Notes, conversations without an inbox, and servers without the inbox repository stay in
        // plain text; an inbox that is not found passes a null channel type to FormatFor.
        if (forCustomer && session.InboxId is int inboxId && _inboxes != null)
        {
            var inbox = await _inboxes.GetInboxAsync(inboxId, ct);
            format = Web.Util.TemplateVariables.FormatFor(inbox?.ChannelType);
        }

        var values = await Web.Util.TemplateVariables.ValuesForAsync(session, agent, _contacts, ct);
        return Web.Util.TemplateVariables.Render(text, values, format);
    }

    /// <summary>
    /// Builds the suffix for a sent-message outcome: two unresolved names a and b give " (not
    /// filled in: a, b)", and none give an empty string.
    /// </summary>
    private static string Unfilled(Web.Util.TemplateVariables.Result r) =>
        r.Unresolved.Count == 0 ? ""
            : " (not filled in: " + string.Join(", ", r.Unresolved) + ")";

    /// <summary>For a background worker: no HTTP context, no operator.</summary>
    public Task<string?> SendAutomatedMessageAsync(Core.Domain.SupportSession session, string text, CancellationToken ct = default) =>
        DeliverToVisitorAsync(session, text, "automation", AutomatedSenderName, false, ct);

    /// <summary>
    /// Sends a message to the visitor: through the channel for a channel
    /// conversation, otherwise to every connection of the live chat, where
    /// it is also logged. Returns null when sent, else why it was not.
    /// </summary>
    private async Task<string?> DeliverToVisitorAsync(
        Core.Domain.SupportSession session, string text, string senderId, string senderName,
        bool countsAsReply, CancellationToken ct)
    {
        // A conversation with an inbox is answered through ChannelService. NotConfigured counts as
        // delivered, just like Sent; any other outcome returns the channel's error or a generic
        // one.
        if (session.InboxId != null)
        {
            if (_channels == null) return "channel replies are not available";
            var channelSend = await _channels.ReplyAsync(session, senderId, senderName, Clamp(text, 4000),
                attachment: null, countsAsReply: countsAsReply, ct: ct);
            return channelSend.Outcome is SelriTo.Web.Channels.ChannelService.ReplyOutcome.Sent
                or SelriTo.Web.Channels.ChannelService.ReplyOutcome.NotConfigured
                ? null : (channelSend.Error ?? "the reply could not be sent");
        }

        // The live chat is found by a place name built from the customer id. It must still hold
        // this very session and at least one non-agent user; otherwise nothing is pushed or
        // logged.
        if (_portal.Portal.GetPlace("Support-Session-" + session.CustomerId) is not Core.Portal.LiveSupport.SupportSessionChannel channel || channel.Session?.SessionId != session.SessionId ||
            !channel.GetAllUsers().Any(u => !u.IsAgent))
            return "the chat is not live, so the visitor cannot receive a message";

        var now = DateTime.UtcNow;
        text = Clamp(text, 4000);
        // The same now value feeds the pushed line's ticks, the logged message time and
        // ActiveTime, so all three agree.
        string line = Core.Portal.ChatUtility.JoinMessage("S_USER_MESSAGE",
            null, new[] { senderId, senderId, senderName, text, "", "", "", "0", now.Ticks.ToString() });
        foreach (var connection in channel.GetAllConnections())
            connection.PushMessage(line);

        await _messages.LogSupportMessageAsync(new Core.Domain.SupportMessage
        {
            MsgTime = now,
            SessionId = session.SessionId,
            MsgType = "N",
            Sender = Clamp(senderName, 50),
            SenderId = Clamp(senderId, 50),
            Text = text,
        }, ct);
        // The patch always returns true. ActiveTime moves on every send, while only a counting
        // reply sets the first agent reply time, once, and clears the awaiting-reply marker.
        await _sessions.PatchAsync(session.SessionId, row =>
        {
            row.ActiveTime = now;
            if (countsAsReply)
            {
                row.FirstAgentReplyAt ??= now;
                row.AwaitingReplySince = null;
            }
            return true;
        }, ct);
        return null;
    }

    /// <summary>
    /// Uses the effective status, priority and assignee from ConversationState, and the tags split
    /// into a list by SessionTags.
    /// </summary>
    private static object Payload(Core.Domain.SupportSession s, ActionRunOptions o) => new
    {
        rule = o.RuleName, session_id = s.SessionId,
        visitor = s.DisplayName, email = s.Email,
        status = Core.Conversations.ConversationState.EffectiveStatus(s),
        priority = Core.Conversations.ConversationState.EffectivePriority(s),
        assignee = Core.Conversations.ConversationState.EffectiveAssignee(s),
        tags = Web.Util.SessionTags.Split(s.Tags),
        department_id = s.DepartmentId,
        question = s.Question,
    };

    /// <summary>
    /// Extra is rendered with the visitor's name, email and session id before encoding, so the
    /// paragraph can show those values but no markup; a blank Extra adds no paragraph.
    /// </summary>
    private static string EmailBody(Core.Domain.SupportSession s, ActionRunOptions o, string? extra)
    {
        // Every value goes through WebUtility.HtmlEncode.
        string head = string.IsNullOrWhiteSpace(extra) ? ""
            : "<p>" + HtmlEncode(Core.Automation.AutomationRules.Render(extra, s.DisplayName, s.Email, s.SessionId)) + "</p>";
        return head +
            $"<p>Automation rule <strong>{HtmlEncode(o.RuleName)}</strong> matched conversation #{s.SessionId}.</p>" +
            "<table cellpadding=\"4\">" +
            $"<tr><td>Visitor</td><td>{HtmlEncode(s.DisplayName)} {HtmlEncode(s.Email)}</td></tr>" +
            $"<tr><td>Status</td><td>{HtmlEncode(Core.Conversations.ConversationState.EffectiveStatus(s))}</td></tr>" +
            $"<tr><td>Priority</td><td>{HtmlEncode(Core.Conversations.ConversationState.EffectivePriority(s))}</td></tr>" +
            $"<tr><td>Assignee</td><td>{HtmlEncode(Core.Conversations.ConversationState.EffectiveAssignee(s) ?? "unassigned")}</td></tr>" +
            $"<tr><td>Labels</td><td>{HtmlEncode(s.Tags)}</td></tr>" +
            $"<tr><td>Question</td><td>{HtmlEncode(s.Question)}</td></tr>" +
            "</table>";
    }

    /// <summary>
    /// With an HTTP context, the audit record is made from the request; without one, as in a
    /// background rule run, the actor from the options is recorded instead.
    /// </summary>
    private async Task AuditAsync(ActionRunOptions o, string action, int sessionId, string details,
        CancellationToken ct)
    {
        if (o.Http != null)
            await _audit.RecordAsync(o.Http, action, sessionId.ToString(), details, ct);
        else
            await _audit.RecordAsync(o.Actor, action, sessionId.ToString(), details, null, ct);
    }

    private static ActionOutcome Ok(Core.Automation.RuleAction a, string detail) =>
        new ActionOutcome(a.Type, true, detail);

    private static ActionOutcome Fail(Core.Automation.RuleAction a, string detail) =>
        new ActionOutcome(a.Type, false, detail);

    /// <summary>
    /// Returned whenever a session lookup or a service call yields no session.
    /// </summary>
    private static ActionOutcome Gone(Core.Automation.RuleAction a) =>
        new ActionOutcome(a.Type, false, "the conversation no longer exists");

    /// <summary>
    /// Keeps the first max characters, so a 4100-character text becomes its first 4000.
    /// </summary>
    private static string Clamp(string value, int max) =>
        value.Length <= max ? value : value[..max];

    /// <summary>
    /// A null input encodes as an empty string, so missing visitor fields show as empty cells.
    /// </summary>
    internal static string HtmlEncode(string? v) => System.Net.WebUtility.HtmlEncode(v ?? "");
}
