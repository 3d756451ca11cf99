/*
 * Runs one visitor's live chat as a place of its own, shared by the visitor's connections and the
 * agents who join it. The first connection or message opens the stored conversation through
 * EnsureSessionAsync; a semaphore makes sure only one conversation is opened. Each chat line is
 * stored through StoreAsync and then relayed, with failures logged so the chat goes on. The place
 * shares its SupportCustomerItem with the agent channel: it moves an accepted visitor to SERVICE
 * and removes the visitor from the agent list when the visitor closes the chat or the place sits
 * idle. After a merge, RedirectTo sends all further writes to the surviving conversation.
 */
using System.Collections.Specialized;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Core.Portal.LiveSupport;

/// <summary>
/// One visitor's live chat ("Support-Session-{visitor id}"): the visitor and the agents in it.
/// The first connection opens its conversation (continuing the visitor's earlier web conversation
/// when there is one); every message is stored there and relayed to the others.
/// </summary>
public sealed class SupportSessionChannel : ChatPlace
{
    /// <summary>A chat nobody has been connected to for this long is dropped.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// How many stored messages are requested as history for each new connection.
    /// </summary>
    private const int HistoryMessages = 50;
    /// <summary>
    /// Longer message text is cut to this many characters; the HTML part is not cut.
    /// </summary>
    private const int MaxTextLength = 4000;

    private readonly IServiceProvider _services;
    /// <summary>
    /// Allows one opener at a time, so two first connections arriving together create only one
    /// conversation.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);
    /// <summary>
    /// Read without a lock by admission, expiry and Maintain, so a change is seen at once.
    /// </summary>
    private volatile bool _ended;

    /// <summary>
    /// Bound to one SupportCustomerItem for its whole life. IsOverFor and SessionPlaceOf compare by
    /// reference to tell an old visit from a new one with the same id.
    /// </summary>
    public SupportSessionChannel(SupportCustomerItem customer, IServiceProvider services)
    {
        Customer = customer;
        _services = services;
    }

    public SupportCustomerItem Customer { get; }
    /// <summary>The conversation this chat is stored in, once the first connection opened it.</summary>
    public SupportSession? Session { get; private set; }
    /// <summary>Set when the conversation was merged into another: messages go to the survivor.</summary>
    public int? MergedIntoSessionId { get; private set; }
    public bool IsEnded => _ended;

    /// <summary>Whether this place can no longer serve the visitor's chat: it ended, or it belongs to an earlier visit.</summary>
    public bool IsOverFor(SupportCustomerItem customer) => _ended || !ReferenceEquals(customer, Customer);

    /// <summary>After a merge: stores into the survivor and tells the clients the new conversation id.</summary>
    public void RedirectTo(int targetSessionId)
    {
        // Set first, so the SessionId property sends new messages to the target right away, before
        // the reloaded Session arrives.
        MergedIntoSessionId = targetSessionId;
        Customer.SessionId = targetSessionId.ToString();
        Broadcast(ChatUtility.JoinMessage("S_SESSION_REDIRECT", null, targetSessionId.ToString()));
        // The reload runs in the background; a failure is logged and Session stays the old row,
        // while writes still go to the target.
        _ = ReloadSessionAsync(targetSessionId);
    }

    /// <summary>Ends the chat for everyone still in it.</summary>
    internal void End(string endedBy)
    {
        // An ended chat is not closed again, so a repeated call sends nothing.
        if (_ended) return;
        _ended = true;
        Broadcast(ChatUtility.JoinMessage("S_SESSION_CLOSED", null, endedBy));
    }

    /// <summary>
    /// A merge target wins over the opened conversation; null until a conversation exists.
    /// </summary>
    private int? SessionId => MergedIntoSessionId ?? Session?.SessionId;
    /// <summary>
    /// Looked up on each use; null when the place has no portal or the agent channel is not
    /// registered.
    /// </summary>
    private SupportAgentChannel? AgentChannel => Portal?.GetPlace(SupportAgentChannel.Name) as SupportAgentChannel;

    /// <summary>
    /// An ended chat answers CLOSED to everyone. An anonymous visitor gets in only while queued,
    /// accepted or chatting, so a visitor in VISIT status is answered REJECT. Other identities get
    /// null.
    /// </summary>
    protected internal override Task<string?> AdmitAsync(ChatIdentity identity, NameValueCollection nvc) =>
        Task.FromResult<string?>(
            _ended ? "CLOSED"
            : identity.IsAnonymous && Customer.Status is not ("GOSERVICE" or "SERVICE" or "WAIT") ? "REJECT"
            : null);

    protected internal override async Task OnConnectedAsync(ChatConnection connection, bool newUser,
        NameValueCollection nvc, ChatResponse response)
    {
        // The conversation is opened before the history is read, so a new chat's first connection
        // already sees the bot transcript and the question.
        await EnsureSessionAsync();
        if (SessionId is { } sid)
        {
            // A history read that fails is logged and the connection still goes ahead without
            // history.
            try
            {
                using var scope = _services.CreateScope();
                var messages = scope.ServiceProvider.GetService<IMessageRepository>();
                if (messages != null)
                    foreach (var m in await messages.GetBySessionIdAsync(sid, HistoryMessages))
                        response.Messages.Add(UserMessage(m.SenderId ?? "", "", m.Sender ?? "", m.Text,
                            ChatHtmlSanitizer.Sanitize(m.Html), m.MessageId.ToString(), m.Interactive, m.MsgTime));
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "Could not read the history of conversation {SessionId}", sid);
            }
        }
        await base.OnConnectedAsync(connection, newUser, nvc, response);
        // Accepted and the visitor is here (they joined, or an agent took over a re-queued chat): in service.
        if (Customer.Status == "GOSERVICE" && GetAllUsers().Any(u => !u.IsAgent))
        {
            // Agents see the change through the agent channel; without that channel the status
            // still changes here.
            Customer.Status = "SERVICE";
            AgentChannel?.NotifyAgents(Customer);
        }
    }

    protected internal override void OnConnectionClosed(ChatConnection connection, ChatPlaceUser? leftUser, string reason)
    {
        // Closes only when a visitor leaves with reason "Close". Agents leaving and other reasons
        // keep the chat open.
        base.OnConnectionClosed(connection, leftUser, reason);
        // The visitor closing the chat ends it; a visitor who merely went away may come back.
        if (leftUser is { IsAgent: false } && reason == "Close" && !_ended)
        {
            // Ending first matters: RemoveCustomer then finds this place already ended, so no
            // second close line is sent.
            End("visitor");
            AgentChannel?.RemoveCustomer(Customer.Identity.UniqueId);
            if (SessionId is { } sid)
                _ = WithScopeAsync(sp => sp.GetService<IConversationLifecycle>()?.OnChatEndedAsync(sid, "visitor") ?? Task.CompletedTask);
        }
    }

    protected internal override async Task OnMessageAsync(ChatConnection connection, string[] fields,
        NameValueCollection nvc, ChatResponse response)
    {
        var user = connection.PlaceUser;
        // A connection with no place user is ignored.
        if (user == null) return;
        switch (fields[0])
        {
            case "C_USER_MESSAGE":
            case "C_USER_INTERACTIVE":
            {
                string text, html = "";
                string? interactive = null;
                if (fields[0] == "C_USER_INTERACTIVE")
                {
                    // Cards are accepted only from agents; a card from a visitor, or one that
                    // gives no result when parsed, is dropped without a reply.
                    if (!user.IsAgent || InteractiveMessage.Parse(Field(fields, 0), out _) is not { } card) return;
                    interactive = card.ToJson();
                    text = card.FallbackText();
                }
                else
                {
                    text = Field(fields, 0).Trim();
                    // The hub sanitizes with the request's host already; the legacy transport is cleaned here.
                    html = connection.Transport == TransportType.SignalR ? Field(fields, 1) : ChatHtmlSanitizer.Sanitize(Field(fields, 1));
                }
                // A message with neither text nor HTML is not stored or relayed.
                if (text.Length == 0 && html.Length == 0) return;
                // For example, 5000 characters of text are stored and sent as the first 4000.
                if (text.Length > MaxTextLength) text = text[..MaxTextLength];

                // Visitor lines carry the visitor's id from the item, whichever connection sent
                // them. A blank visitor name is shown as "Visitor".
                var senderId = user.IsAgent ? user.Identity.UniqueId : Customer.Identity.UniqueId;
                var senderName = user.IsAgent ? user.DisplayName
                    : string.IsNullOrWhiteSpace(Customer.DisplayName) ? "Visitor" : Customer.DisplayName;
                var now = DateTime.UtcNow;
                // Visitor messages count as pings, which keeps the agent channel's timeouts from
                // dropping an active chat.
                if (!user.IsAgent) Customer.ActiveTime = now;
                // Stored is null when no conversation exists or storing failed; the line is still
                // relayed, without a message id.
                var stored = await StoreAsync(senderId, senderName, text, html.Length == 0 ? null : html, interactive,
                    user.IsAgent, now);
                var line = UserMessage(senderId, connection.ConnectionId, senderName, text, html,
                    stored?.MessageId.ToString(), interactive, now);
                // The others receive it as a broadcast and the sender receives it in its own
                // response, so each connection gets it once.
                Broadcast(line, c => c != connection);
                response.Messages.Add(line);
                return;
            }
            // Only visitor typing is handled here; agent typing falls through to the base place.
            case "C_USER_TYPING" when !user.IsAgent:
            {
                // With typing preview on, agents see the draft the visitor has not sent yet.
                var preview = await PreviewAsync(Field(fields, 0));
                var typing = ChatUtility.JoinMessage("S_USER_TYPING", null, user.Identity.UniqueId, Customer.DisplayName);
                // Agents get the draft preview when one is allowed. Other visitor connections get
                // the plain line, and the typing connection gets nothing.
                var withPreview = preview == null ? typing
                    : ChatUtility.JoinMessage("S_USER_TYPING", null, user.Identity.UniqueId, Customer.DisplayName, preview);
                Broadcast(withPreview, c => c.PlaceUser is { IsAgent: true });
                Broadcast(typing, c => c.PlaceUser is { IsAgent: false } && c != connection);
                return;
            }
            default:
                await base.OnMessageAsync(connection, fields, nvc, response);
                return;
        }
    }

    /// <summary>
    /// With no connections, an ended chat expires at once, and an unended one expires after 30 idle
    /// minutes.
    /// </summary>
    protected internal override bool IsExpired(DateTime now) =>
        ConnectionCount == 0 && (_ended || now - EmptySince > IdleTimeout);

    protected internal override void Maintain(DateTime now)
    {
        base.Maintain(now);
        // Nobody is connected, so the chat ends without a close line. The visitor is removed only
        // if the agent channel still holds this same item, so a newer visit with the same id
        // stays.
        if (!_ended && ConnectionCount == 0 && now - EmptySince > IdleTimeout)
        {
            _ended = true;
            if (AgentChannel?.FindCustomer(Customer.Identity.UniqueId) == Customer)
                AgentChannel.RemoveCustomer(Customer.Identity.UniqueId);
        }
    }

    /// <summary>
    /// Opens the chat's conversation: the one it continues, or a new one written from the
    /// visitor's details with the bot's transcript and the question first.
    /// </summary>
    private async Task EnsureSessionAsync()
    {
        // Fast path without the semaphore; checked again after waiting, because another opener may
        // have finished meanwhile.
        if (Session != null) return;
        await _sessionGate.WaitAsync();
        try
        {
            if (Session != null) return;
            using var scope = _services.CreateScope();
            var sp = scope.ServiceProvider;
            var sessions = sp.GetService<ISessionRepository>();
            // Without a session repository no conversation is opened; Session stays null and
            // StoreAsync stores nothing.
            if (sessions == null) return;

            var now = DateTime.UtcNow;
            // The agent id is cut to 50 characters to fit the conversation's column.
            var agent = SupportAgentChannel.Clip(Customer.RoutingAgentId, 50);
            // Priority order: merge target, then the web conversation being resumed, then a
            // numeric SessionId. For example, SessionId "42" with no merge or resume patches
            // conversation 42; a non-numeric SessionId leads to a new conversation.
            var continued = MergedIntoSessionId ?? Customer.ResumeSessionId
                ?? (int.TryParse(Customer.SessionId, out var known) ? known : null);
            SupportSession? session = continued is { } id
                ? await sessions.PatchAsync(id, row =>
                {
                    row.ActiveTime = now;
                    // An agent already on the continued conversation is kept.
                    if (string.IsNullOrEmpty(row.AgentUserId)) row.AgentUserId = agent;
                    return true;
                })
                : null;
            // When the patch yields no row, a new conversation is created instead.
            if (session != null)
            {
                Session = session;
                Customer.SessionId = session.SessionId.ToString();
                return;
            }

            var c = Customer;
            session = new SupportSession
            {
                CustomerId = SupportAgentChannel.Clip(c.Identity.UniqueId, 100),
                AgentUserId = agent,
                DepartmentId = await DepartmentIdAsync(sp, c.Department),
                BeginTime = c.BeginTime,
                ActiveTime = now,
                DisplayName = SupportAgentChannel.Clip(string.IsNullOrWhiteSpace(c.DisplayName) ? "Visitor" : c.DisplayName, 100),
                Email = SupportAgentChannel.Clip(c.Email, 254),
                IPAddress = SupportAgentChannel.Clip(c.Identity.IPAddress ?? "", 64),
                Culture = SupportAgentChannel.Clip(c.Culture ?? "", 20),
                PageUrl = SupportAgentChannel.Clip(c.Url, 1000),
                PageTitle = SupportAgentChannel.Clip(c.PageTitle, 500),
                Referrer = SupportAgentChannel.Clip(c.Referrer, 1000),
                Browser = SupportAgentChannel.Clip(c.Browser ?? "", 200),
                Platform = SupportAgentChannel.Clip(c.Platform ?? "Web", 200),
                Question = c.Question,
                CustomData = c.CustomData,
                OAuthInfo = c.OAuthInfo,
                SiteId = c.SiteId,
                TeamId = c.SiteTeamId,
                Status = ConversationState.Open,
                AwaitingReplySince = c.BeginTime,
            };
            // Session and the visitor's SessionId are set from the created row, so agents see the
            // conversation id instead of the queue key.
            await sessions.CreateAsync(session);
            Session = session;
            c.SessionId = session.SessionId.ToString();

            var messages = sp.GetService<IMessageRepository>();
            if (messages != null)
            {
                // Bot transcript lines keep their own timestamps. A "user" line is written as the
                // visitor; a "note" line as Bot note; any other role as Bot.
                foreach (var line in c.BotTranscript ?? [])
                {
                    var visitor = line.Role == "user";
                    await messages.LogSupportMessageAsync(new SupportMessage
                    {
                        SessionId = session.SessionId,
                        MsgTime = line.Timestamp,
                        MsgType = visitor ? "N" : "BOT",
                        SenderId = visitor ? session.CustomerId : "bot",
                        Sender = visitor ? session.DisplayName : line.Role == "note" ? "Bot note" : "Bot",
                        Text = line.Content,
                    });
                }
                // The question goes in after the transcript, stamped with the time the wait began.
                if (!string.IsNullOrWhiteSpace(c.Question))
                    await messages.LogSupportMessageAsync(new SupportMessage
                    {
                        SessionId = session.SessionId, MsgTime = c.BeginTime, MsgType = "N",
                        SenderId = session.CustomerId, Sender = session.DisplayName, Text = c.Question,
                    });
            }
            // A hand-off is applied only when it holds data and an applier is registered.
            if (c.BotFlowHandoff is { IsEmpty: false } handoff && sp.GetService<BotFlows.IBotFlowHandoffApplier>() is { } applier)
                await applier.ApplyAsync(session.SessionId, handoff);
            if (sp.GetService<IConversationLifecycle>() is { } lifecycle)
                await lifecycle.OnConversationCreatedAsync(session.SessionId);
        }
        catch (Exception ex)
        {
            // If the failure came before Session was set, the next connection or message tries
            // again; after that point the conversation stays as it is.
            Logger?.LogWarning(ex, "Could not open the conversation of live chat {Place}", PlaceName);
        }
        finally
        {
            // Released in finally, so a failed open never blocks later openers.
            _sessionGate.Release();
        }
    }

    /// <summary>Stores one chat line and moves the conversation's reply clock.</summary>
    private async Task<SupportMessage?> StoreAsync(string senderId, string senderName, string text, string? html,
        string? interactive, bool fromAgent, DateTime now)
    {
        await EnsureSessionAsync();
        // No conversation means nothing is stored and the caller relays the line without an id.
        if (SessionId is not { } sid) return null;
        try
        {
            using var scope = _services.CreateScope();
            var sp = scope.ServiceProvider;
            var message = new SupportMessage
            {
                SessionId = sid, MsgTime = now, MsgType = "N",
                SenderId = SupportAgentChannel.Clip(senderId, 100), Sender = SupportAgentChannel.Clip(senderName, 100),
                Text = text, Html = html, Interactive = interactive,
            };
            // The message is written before the conversation row is patched; a failure in either
            // step returns null.
            if (sp.GetService<IMessageRepository>() is { } messages) await messages.LogSupportMessageAsync(message);
            if (sp.GetService<ISessionRepository>() is { } sessions)
                await sessions.PatchAsync(sid, row =>
                {
                    row.ActiveTime = now;
                    if (fromAgent)
                    {
                        // AwaitingReplySince keeps the earliest unanswered visitor message. With
                        // visitor lines at minutes 0 and 5 and an agent reply at minute 7, it
                        // holds minute 0 until minute 7 and is then cleared. FirstAgentReplyAt is
                        // set only once.
                        row.FirstAgentReplyAt ??= now;
                        row.AwaitingReplySince = null;
                        if (string.IsNullOrEmpty(row.AgentUserId)) row.AgentUserId = SupportAgentChannel.Clip(senderId, 50);
                    }
                    else row.AwaitingReplySince ??= now;
                    return true;
                });
            if (!fromAgent && sp.GetService<IConversationLifecycle>() is { } lifecycle)
                await lifecycle.OnVisitorMessageAsync(sid, default, text);
            return message;
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Could not store a live chat message of conversation {SessionId}", sid);
            // The failure is logged and null is returned, so the chat goes on.
            return null;
        }
    }

    private async Task<string?> PreviewAsync(string draft)
    {
        // A blank draft, or no registered gate, means no preview.
        if (string.IsNullOrWhiteSpace(draft) || _services.GetService<TypingPreviewGate>() is not { } gate) return null;
        var enabled = gate.Enabled;
        // When the gate holds no value yet, the setting is loaded once and cached in the gate;
        // later calls use the cached value.
        if (enabled == null)
            await WithScopeAsync(async sp =>
            {
                if (sp.GetService<ISettingsRepository>() is { } settings)
                    gate.Set(TypingPreview.IsEnabled(await settings.LoadSettingAsync(TypingPreview.Setting)));
            });
        // Only an enabled gate returns the clipped draft; a failed load leaves it unset, and no
        // preview is sent.
        return gate.Enabled == true ? TypingPreview.Clip(draft) : null;
    }

    private async Task ReloadSessionAsync(int sessionId) =>
        await WithScopeAsync(async sp =>
        {
            // Replaces Session only when the target row is found.
            if (sp.GetService<ISessionRepository>() is { } sessions && await sessions.GetByIdAsync(sessionId) is { } s)
                Session = s;
        });

    /// <summary>
    /// Used for background steps: any failure is logged instead of being thrown to a caller that
    /// does not await.
    /// </summary>
    private async Task WithScopeAsync(Func<IServiceProvider, Task> work)
    {
        try
        {
            using var scope = _services.CreateScope();
            await work(scope.ServiceProvider);
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Live chat {Place}: background step failed", PlaceName);
        }
    }

    /// <summary>
    /// Returns 0 when the name is blank, no repository is registered, or no department matches. The
    /// name is trimmed and matched without regard to case, so " Sales " finds "sales".
    /// </summary>
    internal static async Task<int> DepartmentIdAsync(IServiceProvider sp, string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || sp.GetService<IDepartmentRepository>() is not { } departments) return 0;
        return (await departments.GetAllAsync()).FirstOrDefault(d =>
            string.Equals(d.DepartmentName, name.Trim(), StringComparison.OrdinalIgnoreCase))?.DepartmentId ?? 0;
    }
}
