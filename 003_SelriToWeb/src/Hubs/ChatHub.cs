/*
 * Connects signed-in agents, and any caller holding a chat connection, to the live-support portal
 * over SignalR. Agents join the agent channel, accept or invite customers, and join, leave,
 * transfer or end session channels. Each hub method finds a place and a ChatConnection through
 * ChatPortalService and checks that the connection belongs to the caller's SignalR connection. It
 * then hands a message to the place's Manager and pushes the response, plus any queued messages,
 * back to the SignalR clients. The shared static state is a store of session-join grants and a
 * bounded background webhook queue. Thread presence for the conversations screen goes through
 * ConversationRealtime. Agent-channel actions need AgentConnect to run first, because it binds the
 * SignalR connection id that the later caller checks compare against.
 */
using SelriTo.Core.Automation;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Core.Portal;
using SelriTo.Core.Portal.LiveSupport;
using SelriTo.Infrastructure.AI;
using SelriTo.Infrastructure.Email;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Claims;

namespace SelriTo.Web.Hubs
{
    /// <summary>
    /// The attribute requires an authenticated user for every hub call. Checking that the caller is
    /// the particular agent they name happens separately, in IsAuthenticatedAgent.
    /// </summary>
    [Authorize]
    public class ChatHub : Hub
    {
        /// <summary>
        /// This is static because SignalR builds a new hub instance for each invocation. Grants
        /// written by one call, such as AcceptCustomer, must still be visible to a later
        /// JoinSession from another connection. Grants are keyed by place name and agent user id.
        /// </summary>
        private static readonly SessionJoinAuthorizationStore SessionJoinAuthorizations = new();
        /// <summary>
        /// Up to four webhook sends run at once. Further queued notifications wait in their
        /// background task until a slot is released.
        /// </summary>
        private static readonly SemaphoreSlim WebhookNotificationSlots = new(4, 4);

        /// <summary>
        /// Gives other code in the assembly the same store instance the hub reads and writes, so
        /// grants made there are checked here.
        /// </summary>
        internal static SessionJoinAuthorizationStore SessionJoins => SessionJoinAuthorizations;
        private const int MaxConcurrentWebhookNotifications = 4;
        /// <summary>
        /// This cap counts notifications that are waiting for a slot as well as those running. A
        /// notification that would push the count past this value is dropped, not queued.
        /// </summary>
        private const int MaxQueuedWebhookNotifications = 500;
        /// <summary>
        /// Shared by all hub instances and changed only through Interlocked. It rises when a
        /// notification is accepted and falls when its background task finishes, whether the send
        /// succeeded or failed.
        /// </summary>
        private static int QueuedWebhookNotifications;

        private readonly ChatPortalService _portalService;
        private readonly ILicenseService _licenseService;
        private readonly ILogger<ChatHub> _logger;
        private readonly SessionSummaryService? _summary;
        private readonly TranscriptEmailService? _transcriptMail;
        private readonly ChatApiNotificationService? _notifier;
        private readonly ISettingsRepository? _settings;
        private readonly IDepartmentRepository? _departments;
        private readonly ConversationService? _conversations;
        private readonly IFeatureGate? _gate;
        private readonly ConversationRealtime? _realtime;
        private readonly ISessionRepository? _sessions;
        private readonly IUserRepository? _users;

        /// <summary>
        /// Only the portal service, license service and logger are required. Each optional service
        /// left null turns off the feature that uses it, such as webhooks, summaries, department
        /// routing, conversation assignment or presence.
        /// </summary>
        public ChatHub(
            ChatPortalService portalService,
            ILicenseService licenseService,
            ILogger<ChatHub> logger,
            SessionSummaryService? summary = null,
            TranscriptEmailService? transcriptMail = null,
            ChatApiNotificationService? notifier = null,
            ISettingsRepository? settings = null,
            IDepartmentRepository? departments = null,
            ConversationService? conversations = null,
            IFeatureGate? gate = null,
            ConversationRealtime? realtime = null,
            ISessionRepository? sessions = null,
            IUserRepository? users = null)
        {
            _users = users;
            _gate = gate;
            _realtime = realtime;
            _sessions = sessions;
            _conversations = conversations;
            _portalService = portalService;
            _licenseService = licenseService;
            _logger = logger;
            _summary = summary;
            _transcriptMail = transcriptMail;
            _notifier = notifier;
            _settings = settings;
            _departments = departments;
        }

        /// <summary>
        /// Fire-and-forget webhook for a named event. When no notifier is registered it returns at
        /// once without touching the queue counter.
        /// </summary>
        private void FireWebhook(string eventType, object data)
        {
            if (_notifier == null) return;

            FireWebhookNotification(eventType, () => _notifier.NotifyAsync(eventType, data, true));
        }

        /// <summary>
        /// Reserves a place in the bounded queue, then runs the operation on the thread pool so the
        /// hub method never waits for the remote call. For example, with 500 notifications
        /// outstanding, the next Increment returns 501. That is over the limit, so the counter is
        /// put back to 500, a warning is logged and the event is skipped.
        /// </summary>
        private void FireWebhookNotification(string eventType, Func<Task> operation)
        {
            if (Interlocked.Increment(ref QueuedWebhookNotifications) > MaxQueuedWebhookNotifications)
            {
                Interlocked.Decrement(ref QueuedWebhookNotifications);
                _logger.LogWarning("Webhook notification queue is full; skipping {EventType}", eventType);
                return;
            }

            // The task is discarded on purpose. Every failure inside it is caught and logged, so
            // nothing is left unobserved and the caller is never affected.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Waits without a cancellation token, so a queued notification still runs
                    // after the hub call that raised it has returned.
                    await WebhookNotificationSlots.WaitAsync(CancellationToken.None);
                    try
                    {
                        await operation();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Webhook notification failed for {EventType}", eventType);
                    }
                    finally
                    {
                        // Released in finally, so a send that throws still frees its slot for the
                        // next waiting notification.
                        WebhookNotificationSlots.Release();
                    }
                }
                finally
                {
                    // The outer finally lowers the counter only after the send has finished or
                    // failed. The 500 limit therefore covers work in flight as well as work
                    // waiting.
                    Interlocked.Decrement(ref QueuedWebhookNotifications);
                }
            });
        }

        /// <summary>
        /// Message events go through their own notifier method but share the same queue limit and
        /// concurrency slots as the other webhooks.
        /// </summary>
        private void FireMessageWebhook(object data)
        {
            if (_notifier == null) return;

            FireWebhookNotification("CONVERSATION_MESSAGE", () => _notifier.NotifyMessageEventAsync(data));
        }

        /// <summary>Agent connects to the support system (from Agent Chat UI).</summary>
        public async Task AgentConnect(string userId, string displayName, string onlineStatus)
        {
            // The NameIdentifier claim must match the requested userId, ignoring case. The caller
            // receives an "Error" event and the invocation also fails with a HubException, the
            // pattern used by most methods here.
            if (!IsAuthenticatedAgent(userId, out var authenticatedDisplayName))
            {
                _logger.LogWarning("Rejected unauthenticated or mismatched AgentConnect attempt for {UserId}", userId);
                await Clients.Caller.SendAsync("Error", "Unauthorized");
                throw new HubException("Unauthorized");
            }

            // The Name claim takes precedence over the client-supplied display name. The parameter
            // is used only when the claim is blank.
            var identity = new ChatIdentity
            {
                UniqueId = userId,
                DisplayName = string.IsNullOrWhiteSpace(authenticatedDisplayName) ? displayName : authenticatedDisplayName,
                IsAnonymous = false,
                IPAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "0.0.0.0"
            };

            var agentChannel = _portalService.AgentChannel;

            // Passes the license service the current number of agent-channel users and whether
            // this user id is already present there. The license service decides from both whether
            // another agent may connect.
            if (!_licenseService.CanAgentConnect(agentChannel.GetAllUsers().Length, agentChannel.FindUser(userId) != null))
            {
                var lic = _licenseService.GetCurrentLicense();
                _logger.LogWarning(
                    "Agent {UserId} rejected: {Reason}",
                    userId,
                    lic.InvalidReason ?? "selrito.lic validation failed");
                await Clients.Caller.SendAsync("Error", "LIMITED");
                throw new HubException("LIMITED");
            }

            // A blank status is accepted and leaves normalizedOnlineStatus null, so no
            // OnlineStatus entry is sent to the manager. A value outside the allowed set is
            // rejected.
            if (!TryNormalizeOnlineStatus(onlineStatus, out var normalizedOnlineStatus))
            {
                await Clients.Caller.SendAsync("Error", "Invalid online status");
                throw new HubException("Invalid online status");
            }

            var nvc = new NameValueCollection();
            if (normalizedOnlineStatus is not null)
            {
                nvc["OnlineStatus"] = normalizedOnlineStatus;
            }
            var cookie = new ChatCookie();

            // The cookie starts empty. The manager fills in the connection id and key that every
            // later hub call needs.
            var response = await agentChannel.Manager.ConnectAsync(identity, cookie, nvc);

            // Success requires both a READY return code and an assigned connection id. Any other
            // outcome sends the manager's return code to the caller as the error text.
            if (response.ReturnCode == "READY" && response.Cookie.ConnectionId != null)
            {
                // Binding the SignalR connection id here is what IsCallerConnection,
                // ForwardResponseMessages, FlushSignalRMessages and OnDisconnectedAsync later use
                // to link this chat connection to the socket.
                var conn = agentChannel.FindConnection(response.Cookie.ConnectionId);
                if (conn != null)
                {
                    conn.Transport = TransportType.SignalR;
                    conn.SignalRConnectionId = Context.ConnectionId;
                }

                // Join SignalR group so agent can receive broadcasts
                await Groups.AddToGroupAsync(Context.ConnectionId, "agents");

                // The client must pass this connectionId back to AcceptCustomer, SetOnlineStatus,
                // AgentDisconnect and the other agent-channel methods.
                await Clients.Caller.SendAsync("Connected", new
                {
                    connectionId = response.Cookie.ConnectionId,
                    connectionKey = response.Cookie.ConnectionKey
                });

                // Messages returned by the connect call go straight to the caller, before any
                // flush, as plain "Message" events.
                foreach (var msg in response.Messages)
                {
                    await Clients.Caller.SendAsync("Message", msg);
                }

                _logger.LogInformation("Agent {UserId} connected via SignalR", userId);

                // The webhook reports ONLINE when the agent connected without giving a status.
                FireWebhook("AGENT_ONLINE", new
                {
                    agent_id = identity.UniqueId,
                    agent_name = identity.DisplayName,
                    status = normalizedOnlineStatus ?? "ONLINE"
                });
            }
            else
            {
                await Clients.Caller.SendAsync("Error", response.ReturnCode);
                throw new HubException(response.ReturnCode);
            }
        }

        /// <summary>
        /// Marks one of the caller's agent connections as presence-only, so it is not sent session invites.
        /// </summary>
        public async Task MarkPresenceOnly(string connectionId)
        {
            // Only a connection bound to the caller's own SignalR connection can be flagged.
            // InviteToSession skips flagged connections when it delivers session invites.
            var conn = _portalService.AgentChannel.FindConnection(connectionId);
            if (conn == null || !IsCallerConnection(conn))
            {
                await Clients.Caller.SendAsync("Error", "Agent connection not found");
                throw new HubException("Agent connection not found");
            }

            conn.PresenceOnly = true;
        }

        /// <summary>Agent joins an existing visitor conversation. Refused for anyone not logged in as that
        /// agent, or for an agent who hasn't been authorized to join this session.</summary>
        public async Task JoinSession(string sessionPlaceName, string userId, string displayName)
        {
            // Two separate gates: the claims must match userId, and a grant for this place and
            // user must already exist in the shared store. AcceptCustomer, InviteToSession and
            // TransferSession create such grants.
            if (!IsAuthenticatedAgent(userId, out var authenticatedDisplayName))
            {
                _logger.LogWarning("Rejected unauthenticated or mismatched JoinSession attempt for {UserId}", userId);
                await Clients.Caller.SendAsync("Error", "Unauthorized");
                throw new HubException("Unauthorized");
            }

            if (!IsSessionJoinAuthorized(sessionPlaceName, userId))
            {
                _logger.LogWarning("Rejected unauthorized JoinSession attempt for {UserId} on {PlaceName}", userId, sessionPlaceName);
                await Clients.Caller.SendAsync("Error", "Unauthorized session join");
                throw new HubException("Unauthorized session join");
            }

            var identity = new ChatIdentity
            {
                UniqueId = userId,
                DisplayName = string.IsNullOrWhiteSpace(authenticatedDisplayName) ? displayName : authenticatedDisplayName,
                IsAnonymous = false,
                IPAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "0.0.0.0"
            };

            // Looks the place up by name only. A session channel and any other kind of place go
            // through the same connect path.
            var place = _portalService.Portal.GetPlace(sessionPlaceName);
            if (place == null)
            {
                await Clients.Caller.SendAsync("Error", "Session not found");
                throw new HubException("Session not found");
            }

            var cookie = new ChatCookie();
            // An agent who is already in the chat is only opening another connection, so no join is announced.
            var alreadyInChat = place.FindUser(userId) != null;
            // Unlike AgentConnect, no extra name-value data is passed to the session's manager.
            var response = await place.Manager.ConnectAsync(identity, cookie);

            if (response.ReturnCode == "READY" && response.Cookie.ConnectionId != null)
            {
                var conn = place.FindConnection(response.Cookie.ConnectionId);
                if (conn != null)
                {
                    conn.Transport = TransportType.SignalR;
                    conn.SignalRConnectionId = Context.ConnectionId;
                }

                // The SignalR group is named after the place. LeaveSession removes this connection
                // from the same group.
                await Groups.AddToGroupAsync(Context.ConnectionId, sessionPlaceName);

                await Clients.Caller.SendAsync("SessionJoined", new
                {
                    placeName = sessionPlaceName,
                    connectionId = response.Cookie.ConnectionId,
                    connectionKey = response.Cookie.ConnectionKey
                });

                foreach (var msg in response.Messages)
                {
                    // Session messages carry the place name so the client can tell which open
                    // session each one belongs to.
                    await Clients.Caller.SendAsync("SessionMessage", sessionPlaceName, msg);
                }

                // Announce the join when another agent is already in the chat.
                if (!alreadyInChat && place is SupportSessionChannel
                    && place.GetAllUsers().Any(u => u.IsAgent && !string.Equals(u.Identity.UniqueId, userId, StringComparison.OrdinalIgnoreCase)))
                {
                    await PushSystemLineAsync(place, identity.DisplayName + " joined the chat.", false);
                }
            }
            else
            {
                await Clients.Caller.SendAsync("Error", response.ReturnCode);
                throw new HubException(response.ReturnCode);
            }
        }

        /// <summary>
        /// Bring another agent into this session so several agents and the customer are all in the chat at
        /// once. Unlike transfer, the inviter stays in the session. The invite is pushed straight to the
        /// target's open SignalR connections. Refuses anyone offline, without an account, already in the
        /// chat, or with no connection able to receive the invite.
        /// </summary>
        public async Task InviteToSession(string sessionPlaceName, string fromConnectionId, string targetAgentUserId)
        {
            // The cast makes any place that is not a SupportSessionChannel report "Session not
            // found".
            var place = _portalService.Portal.GetPlace(sessionPlaceName) as SupportSessionChannel;
            var fromConn = place?.FindConnection(fromConnectionId);
            if (place == null)
            {
                await Clients.Caller.SendAsync("Error", "Session not found");
                throw new HubException("Session not found");
            }
            // The inviting connection must be bound to the caller and must belong to an agent user
            // of this session, so a customer's connection cannot invite.
            if (fromConn == null || !IsCallerConnection(fromConn) || fromConn.PlaceUser?.IsAgent != true)
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            // The target is taken from the agent channel with a case-insensitive id match. It must
            // not be set to appear offline and its status must not be OFFLINE.
            var target = _portalService.AgentChannel.GetAllUsers()
                .FirstOrDefault(u => string.Equals(u.Identity.UniqueId, targetAgentUserId, StringComparison.OrdinalIgnoreCase)
                                        && !u.AppearOffline && u.OnlineStatus != "OFFLINE");
            if (target == null)
            {
                await Clients.Caller.SendAsync("Error", $"Agent '{targetAgentUserId}' is not online.");
                throw new HubException($"Agent '{targetAgentUserId}' is not online.");
            }

            // Uses the target's stored id, not the raw parameter, to check whether they are
            // already in this session.
            if (place.FindUser(target.Identity.UniqueId) != null)
            {
                await Clients.Caller.SendAsync("Error", $"{target.DisplayName} is already in this chat.");
                throw new HubException($"{target.DisplayName} is already in this chat.");
            }

            // Refuses targets without an account with a login name. When no user repository is
            // registered, the check is skipped.
            var inviteRefusal = await HandOffRefusalAsync(target.Identity.UniqueId);
            if (inviteRefusal != null)
            {
                await Clients.Caller.SendAsync("Error", inviteRefusal);
                throw new HubException(inviteRefusal);
            }

            var delivered = false;
            // Only SignalR connections that are not presence-only receive the invite. A grant is
            // issued inside the loop, so when no connection qualifies no grant is made either.
            foreach (var conn in target.GetConnections())
            {
                if (conn.SignalRConnectionId == null || conn.PresenceOnly) continue;

                // Authorize first, then send, so the target's JoinSession is allowed once the invite arrives.
                AuthorizeSessionJoin(sessionPlaceName, target.Identity.UniqueId);
                await Clients.Client(conn.SignalRConnectionId)
                    .SendAsync("SessionInvite", new
                    {
                        placeName = sessionPlaceName,
                        fromAgent = fromConn.Identity.DisplayName,
                        customerName = place.Customer.DisplayName,
                        mode = "join"
                    });
                delivered = true;
            }

            // Reached when the target has no eligible connection. No invite went out, so the
            // caller is told the target cannot join.
            if (!delivered)
            {
                await Clients.Caller.SendAsync("Error", $"{target.DisplayName} has no Live Chat open to join from.");
                throw new HubException($"{target.DisplayName} has no Live Chat open to join from.");
            }

            // The notice goes to agents only, so the customer does not see the invitation.
            await PushSystemLineAsync(place, $"{fromConn.Identity.DisplayName} invited {target.DisplayName} to the chat.", agentsOnly: true);
        }

        /// <summary>
        /// Leave a session you've been invited into, while the rest of the chat carries on. Unlike
        /// <see cref="EndSession"/>, this doesn't close the chat for everyone. Refused if you're the only
        /// agent left, since nobody'd be there to talk to the customer.
        /// </summary>
        public async Task LeaveSession(string sessionPlaceName, string connectionId)
        {
            // The place is not cast here, so leaving works on any place that holds the caller's
            // agent connection.
            var place = _portalService.Portal.GetPlace(sessionPlaceName);
            var conn = place?.FindConnection(connectionId);
            if (place == null || conn == null)
            {
                await Clients.Caller.SendAsync("Error", "Session not found");
                throw new HubException("Session not found");
            }
            if (!IsCallerConnection(conn) || conn.PlaceUser?.IsAgent != true)
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            // Counts distinct agent users other than the leaver, not connections. With agent1 and
            // agent2 present, agent1 sees a count of 1 and may leave. Alone, agent1 sees 0 and is
            // told to end the chat instead.
            var otherAgents = place.GetAllUsers().Count(u => u.IsAgent && !string.Equals(u.Identity.UniqueId, conn.Identity.UniqueId, StringComparison.OrdinalIgnoreCase));
            if (otherAgents == 0)
            {
                await Clients.Caller.SendAsync("Error", "You are the only agent in this chat: end it instead.");
                throw new HubException("You are the only agent in this chat: end it instead.");
            }

            // Announce before you're gone, so you're still part of the audience the notice is sent to.
            await PushSystemLineAsync(place, $"{conn.Identity.DisplayName} left the chat.", agentsOnly: false);

            // The disconnect must present the connection's own key. The reason sent is "Leave",
            // where EndSession and the transfer methods send "Close".
            var cookie = new ChatCookie { ConnectionId = connectionId, ConnectionKey = conn.ConnectionKey };
            var nvc = new NameValueCollection { ["Reason"] = "Leave" };
            await place.Manager.DisconnectAsync(conn.Identity, cookie, nvc);

            // Revoking the grant means rejoining this session needs a new invite or accept.
            RevokeSessionJoin(sessionPlaceName, conn.Identity.UniqueId);
            // Removes only the caller's SignalR connection from the session group. Other agents
            // stay subscribed.
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, sessionPlaceName);
            // Sends any messages the disconnect queued for the remaining participants.
            await FlushSignalRMessages(place);
        }

        /// <summary>Pushes a plain system line into a chat, to every connection or just the agents.</summary>
        private async Task PushSystemLineAsync(ChatPlace place, string text, bool agentsOnly)
        {
            // Builds a server-side S_USER_MESSAGE with a fixed system sender, the given text and
            // the current UTC time in ticks. TransferToDepartment builds the same layout inline.
            var message = ChatUtility.JoinMessage("S_USER_MESSAGE", null,
            [
                "system",
                "system",
                "System",
                text,
                "",
                "",
                "",
                "0",
                DateTime.UtcNow.Ticks.ToString()
            ]);

            // The message is queued on every connection, or only agent connections when agentsOnly
            // is set. The flush then sends it over SignalR. Connections on other transports keep
            // it in their queue.
            foreach (var conn in place.GetAllConnections())
            {
                if (agentsOnly && conn.PlaceUser?.IsAgent != true) continue;

                conn.PushMessage(message);
            }

            await FlushSignalRMessages(place);
        }

        /// <summary>Agent or customer sends a chat message.</summary>
        public async Task SendMessage(string sessionPlaceName, string connectionId, string text, string? html)
        {
            // Text is capped at 4000 characters and HTML at 8000 before the HTML is sanitized
            // against the request's host name. For example, a 5000-character text keeps only its
            // first 4000 characters.
            var safeText = Truncate(text ?? string.Empty, 4000);
            var safeHtml = ChatHtmlSanitizer.Sanitize(Truncate(html ?? string.Empty, 8000), Context.GetHttpContext()?.Request.Host.Host);

            var place = _portalService.Portal.GetPlace(sessionPlaceName);
            var conn = place?.FindConnection(connectionId);
            // The checks run in order so the caller learns whether the place, the connection or
            // the ownership check failed.
            if (place == null)
            {
                await Clients.Caller.SendAsync("Error", "Session not found");
                throw new HubException("Session not found");
            }
            if (conn == null)
            {
                await Clients.Caller.SendAsync("Error", "Connection not found");
                throw new HubException("Connection not found");
            }
            // No agent check here, so customers and agents both send through this method, as long
            // as the connection is the caller's own.
            if (!IsCallerConnection(conn))
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            // The message carries both the capped plain text and the sanitized HTML.
            var message = ChatUtility.JoinMessage("C_USER_MESSAGE", null, [safeText, safeHtml]);

            var cookie = new ChatCookie { ConnectionId = connectionId, ConnectionKey = conn.ConnectionKey };
            var nvc = new NameValueCollection { ["SENDONLY"] = "1" };

            var response = await place.Manager.SyncDataAsync(conn.Identity, cookie, [message], nvc);

            // Response messages go back only to the sending connection. The flush then delivers
            // whatever the manager queued for everyone in the place.
            await ForwardResponseMessages(place, conn, response);
            await FlushSignalRMessages(place);

            // The webhook carries the capped plain text, not the HTML.
            FireMessageWebhook(new
            {
                sid = sessionPlaceName,
                sender = conn.Identity.DisplayName,
                user_id = conn.Identity.UniqueId,
                message = safeText
            });
        }

        /// <summary>
        /// Send an <see cref="Core.Conversations.InteractiveMessage"/> (buttons, a card, or fields to
        /// fill in) into a session as a C_USER_INTERACTIVE message.
        /// </summary>
        public async Task SendInteractive(string sessionPlaceName, string connectionId, string json)
        {
            // Parsing runs before any lookup. Unlike most methods here, a failure only throws a
            // HubException and sends no "Error" event.
            var msg = SelriTo.Core.Conversations.InteractiveMessage.Parse(json, out var parseError);
            if (msg == null)
            {
                throw new HubException(parseError ?? "Invalid interactive message.");
            }

            var place = _portalService.Portal.GetPlace(sessionPlaceName);
            if (place == null) throw new HubException("Session not found");

            var conn = place.FindConnection(connectionId);
            if (conn == null) throw new HubException("Connection not found");
            if (!IsCallerConnection(conn)) throw new HubException("Unauthorized connection");
            // Only agents may send interactive messages.
            if (conn.PlaceUser?.IsAgent != true) throw new HubException("Only agents send interactive messages");

            // The parsed message is serialized again, so only what InteractiveMessage keeps
            // reaches the session.
            var message = ChatUtility.JoinMessage("C_USER_INTERACTIVE", null, msg.ToJson());

            var cookie = new ChatCookie { ConnectionId = connectionId, ConnectionKey = conn.ConnectionKey };
            var nvc = new NameValueCollection { ["SENDONLY"] = "1" };

            var response = await place.Manager.SyncDataAsync(conn.Identity, cookie, [message], nvc);

            await ForwardResponseMessages(place, conn, response);
            await FlushSignalRMessages(place);
        }

        /// <summary>Agent or customer is typing.</summary>
        public async Task SendTyping(string sessionPlaceName, string connectionId)
        {
            var place = _portalService.Portal.GetPlace(sessionPlaceName);
            var conn = place?.FindConnection(connectionId);
            if (place == null)
            {
                await Clients.Caller.SendAsync("Error", "Session not found");
                throw new HubException("Session not found");
            }
            if (conn == null)
            {
                await Clients.Caller.SendAsync("Error", "Connection not found");
                throw new HubException("Connection not found");
            }
            if (!IsCallerConnection(conn))
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            // A typing notice carries no payload. Who sees it depends on the place's manager, and
            // it is delivered through the same forward-and-flush path.
            var message = ChatUtility.JoinMessage("C_USER_TYPING");

            var cookie = new ChatCookie { ConnectionId = connectionId, ConnectionKey = conn.ConnectionKey };
            var nvc = new NameValueCollection { ["SENDONLY"] = "1" };

            var response = await place.Manager.SyncDataAsync(conn.Identity, cookie, [message], nvc);

            await ForwardResponseMessages(place, conn, response);
            await FlushSignalRMessages(place);
        }

        /// <summary>Agent accepts a waiting customer.</summary>
        public async Task AcceptCustomer(string connectionId, string customerUniqueId)
        {
            var agentChannel = _portalService.AgentChannel;
            var conn = agentChannel.FindConnection(connectionId);
            if (conn == null)
            {
                await Clients.Caller.SendAsync("Error", "Agent connection not found");
                throw new HubException("Agent connection not found");
            }
            if (!IsCallerConnection(conn))
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            // Department routing is checked before the manager sees the accept. A non-empty agent
            // set blocks agents not in it, and a null or empty set lets any agent accept. For
            // example, with DepartmentAgentIds {"agent1","agent2"}, caller "agent3" is refused.
            var customerForDepartmentCheck = agentChannel.FindCustomer(customerUniqueId);
            if (customerForDepartmentCheck?.DepartmentAgentIds is { Count: > 0 } routed
                && !routed.Contains(conn.Identity.UniqueId))
            {
                await Clients.Caller.SendAsync("Error",
                    $"This chat is routed to the '{customerForDepartmentCheck.Department}' department. You aren't assigned to it.");
                throw new HubException("Unauthorized department");
            }

            var acceptMessage = ChatUtility.JoinMessage("ACCEPTCUSTOMER", null, customerUniqueId);
            var cookie = new ChatCookie { ConnectionId = connectionId, ConnectionKey = conn.ConnectionKey };
            // Passes the caller's effective concurrent-session capacity to the manager.
            // LoadMaxSessionsAsync returns 0 when settings are absent or unreadable.
            var nvc = new NameValueCollection { ["SENDONLY"] = "1", ["MaxSessions"] = (await LoadMaxSessionsAsync()).ToString() };

            var response = await agentChannel.Manager.SyncDataAsync(conn.Identity, cookie, [acceptMessage], nvc);

            await ForwardResponseMessages(agentChannel, conn, response);
            await FlushSignalRMessages(agentChannel);

            // If accepted (customer now in GOSERVICE or SERVICE), join the session channel
            var customer = agentChannel.FindCustomer(customerUniqueId);
            if (customer != null &&
                (customer.Status == "GOSERVICE" || customer.Status == "SERVICE"))
            {
                // The grant must be stored before JoinSession, because JoinSession refuses any
                // agent without one. JoinSession also checks the claims against this identity's
                // id.
                var sessionChannel = _portalService.GetOrCreateSessionChannel(customer);
                AuthorizeSessionJoin(sessionChannel.PlaceName, conn.Identity.UniqueId);
                await JoinSession(sessionChannel.PlaceName, conn.Identity.UniqueId, conn.Identity.DisplayName);

                // Conversation assignment is recorded only when the session channel has a stored
                // session record.
                if (sessionChannel.Session != null)
                {
                    await AssignConversationAsync(sessionChannel.Session.SessionId, conn.Identity.UniqueId);
                }

                FireWebhook("CONVERSATION_START", new
                {
                    agent_id = conn.Identity.UniqueId,
                    customer_name = customer.Identity?.DisplayName,
                    department = customer.Department,
                    question = customer.Question,
                    customer_id = customer.Identity?.UniqueId
                });
            }
            else if (customer != null)
            {
                await Clients.Caller.SendAsync("Error",
                    "You are not allowed to accept this visitor, or your max concurrent session limit has been reached.");
                throw new HubException("Accept rejected");
            }
            else
            {
                await Clients.Caller.SendAsync("Error", "Customer not found");
                throw new HubException("Customer not found");
            }
        }

        /// <summary>Agent invites a visitor who is just browsing into a live chat.</summary>
        public async Task InviteCustomer(string connectionId, string customerUniqueId, string message)
        {
            var agentChannel = _portalService.AgentChannel;
            var conn = agentChannel.FindConnection(connectionId);
            if (conn == null)
            {
                await Clients.Caller.SendAsync("Error", "Agent connection not found");
                throw new HubException("Agent connection not found");
            }
            if (!IsCallerConnection(conn))
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            // With no settings repository the feature counts as disabled, so every invite is
            // refused before any customer lookup.
            var visitorTrackingEnabled = _settings != null
                && VisitorTracking.IsEnabled(await _settings.LoadSettingAsync("VisitorTracking.Enabled"));
            if (!visitorTrackingEnabled)
            {
                await Clients.Caller.SendAsync("Error", "Visitor monitoring is turned off, so invitations can't reach visitors. Enable it in Settings.");
                throw new HubException("Visitor monitoring disabled");
            }

            var customer = agentChannel.FindCustomer(customerUniqueId);
            if (customer == null)
            {
                await Clients.Caller.SendAsync("Error", "Customer not found");
                throw new HubException("Customer not found");
            }

            // Same department routing as AcceptCustomer: a customer tagged into a department is
            // only invitable by agents assigned to that department.
            customer.DepartmentAgentIds ??= await ResolveDepartmentAgentsAsync(customer.Department);
            if (customer.DepartmentAgentIds is { Count: > 0 } routed
                && !routed.Contains(conn.Identity.UniqueId))
            {
                await Clients.Caller.SendAsync("Error",
                    $"This visitor is routed to the '{customer.Department}' department. You aren't assigned to it.");
                throw new HubException("Unauthorized department");
            }

            // The agent-channel user object is required because the channel's InviteCustomer takes
            // it as the inviter.
            if (conn.PlaceUser == null)
            {
                await Clients.Caller.SendAsync("Error", "Agent connection is not attached to the agent channel");
                throw new HubException("Agent connection not ready");
            }

            // The agent's free-text note is normalized by VisitorTracking before it is attached to
            // the invite.
            var note = VisitorTracking.NormalizeInviteMessage(message);

            // A false result is reported to the agent as the visitor being already invited,
            // waiting or in a chat.
            if (!agentChannel.InviteCustomer(customer, conn.PlaceUser, note))
            {
                await Clients.Caller.SendAsync("Error", "This visitor is no longer just browsing — they're already invited, waiting, or in a chat.");
                throw new HubException("Invite rejected");
            }

            // Sends the messages the invite queued on agent-channel connections.
            await FlushSignalRMessages(agentChannel);
        }

        /// <summary>
        /// Returns the user ids of agents in the named department as a case-insensitive set. It
        /// returns null when there is no repository, the name is blank, no department matches or
        /// the lookup throws. A department with no agents gives an empty set, which routing checks
        /// treat like null because they require Count &gt; 0.
        /// </summary>
        private async Task<HashSet<string>?> ResolveDepartmentAgentsAsync(string? departmentName)
        {
            if (_departments == null || string.IsNullOrWhiteSpace(departmentName)) return null;

            try
            {
                var departments = await _departments.GetAllAsync();
                var dept = departments.FirstOrDefault(d =>
                    string.Equals(d.DepartmentName, departmentName, StringComparison.OrdinalIgnoreCase));
                return dept == null
                    ? null
                    : dept.Agents.Select(a => a.AgentUserId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Agent changes their online status.</summary>
        public async Task SetOnlineStatus(string connectionId, string status)
        {
            var agentChannel = _portalService.AgentChannel;
            var conn = agentChannel.FindConnection(connectionId);
            if (conn == null)
            {
                await Clients.Caller.SendAsync("Error", "Agent connection not found");
                throw new HubException("Agent connection not found");
            }
            if (!IsCallerConnection(conn))
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }
            // Unlike AgentConnect, a blank status is refused here, because a normalized value of
            // null is rejected.
            if (!TryNormalizeOnlineStatus(status, out var normalizedStatus) || normalizedStatus == null)
            {
                await Clients.Caller.SendAsync("Error", "Invalid online status");
                throw new HubException("Invalid online status");
            }

            // The status change travels to the manager as an ONLINESTATUS user command carrying
            // the upper-case value.
            var msg = ChatUtility.JoinMessage("C_USER_COMMAND", null, "ONLINESTATUS", normalizedStatus);
            var cookie = new ChatCookie { ConnectionId = connectionId, ConnectionKey = conn.ConnectionKey };
            var nvc = new NameValueCollection { ["SENDONLY"] = "1" };

            var response = await agentChannel.Manager.SyncDataAsync(conn.Identity, cookie, [msg], nvc);

            await ForwardResponseMessages(agentChannel, conn, response);
            await FlushSignalRMessages(agentChannel);
        }

        /// <summary>
        /// Live transfer steps: check the source and the target, announce the transfer, grant and
        /// invite every SignalR connection of the target, disconnect the source agent, revoke the
        /// source's grant, then reassign the conversation.
        /// </summary>
        public async Task TransferSession(string sessionPlaceName, string fromConnectionId, string targetAgentUserId)
        {
            var place = _portalService.Portal.GetPlace(sessionPlaceName);
            var fromConn = place?.FindConnection(fromConnectionId);
            if (place == null)
            {
                await Clients.Caller.SendAsync("Error", "Session not found");
                throw new HubException("Session not found");
            }
            if (fromConn == null)
            {
                await Clients.Caller.SendAsync("Error", "Connection not found");
                throw new HubException("Connection not found");
            }
            if (!IsCallerConnection(fromConn) || fromConn.PlaceUser?.IsAgent != true)
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            // Find target among all agents across all ChatPlaceUsers
            var targetChatUser = _portalService.AgentChannel.GetAllUsers()
                .FirstOrDefault(u => string.Equals(u.Identity.UniqueId, targetAgentUserId, StringComparison.OrdinalIgnoreCase)
                                        && !u.AppearOffline && u.OnlineStatus != "OFFLINE");
            if (targetChatUser == null)
            {
                await Clients.Caller.SendAsync("Error", $"Agent '{targetAgentUserId}' is not online.");
                throw new HubException($"Agent '{targetAgentUserId}' is not online.");
            }

            // The transfer target must have an account.
            var handOffRefusal = await HandOffRefusalAsync(targetChatUser.Identity.UniqueId);
            if (handOffRefusal != null)
            {
                await Clients.Caller.SendAsync("Error", handOffRefusal);
                throw new HubException(handOffRefusal);
            }

            // The target needs at least one SignalR connection, or nobody could receive the
            // invite.
            if (!targetChatUser.GetConnections().Any(c => c.SignalRConnectionId != null))
            {
                await Clients.Caller.SendAsync("Error", $"{targetChatUser.DisplayName} has no Live Chat open to join from.");
                throw new HubException($"{targetChatUser.DisplayName} has no Live Chat open to join from.");
            }

            // The announcement is queued and flushed while the source agent is still connected, so
            // they receive it too.
            await PushSystemLineAsync(place, $"Chat transferred from {fromConn.Identity.DisplayName} to {targetChatUser.DisplayName}.", agentsOnly: false);

            // Allow the target to join, then notify each of their connections.
            foreach (var conn in targetChatUser.GetConnections())
            {
                if (conn.SignalRConnectionId != null)
                {
                    // The grant uses the target id as the caller typed it. Lookups in the agent
                    // channel match ids ignoring case.
                    AuthorizeSessionJoin(sessionPlaceName, targetAgentUserId);
                    await Clients.Client(conn.SignalRConnectionId).SendAsync("SessionInvite", new
                    {
                        placeName = sessionPlaceName,
                        fromAgent = fromConn.Identity.DisplayName,
                        customerName = (place as SupportSessionChannel)?.Customer.DisplayName
                    });
                }
            }

            // Disconnect the transferring agent from the session
            var cookie = new ChatCookie { ConnectionId = fromConnectionId, ConnectionKey = fromConn.ConnectionKey };
            // The source agent leaves with the reason "Close", the same reason used when a session
            // is ended.
            var nvc = new NameValueCollection { ["Reason"] = "Close" };
            await place.Manager.DisconnectAsync(fromConn.Identity, cookie, nvc);

            RevokeSessionJoin(sessionPlaceName, fromConn.Identity.UniqueId);

            // Only a session channel with a stored session record gets its conversation reassigned
            // to the target.
            if (place is SupportSessionChannel sessionChannel && sessionChannel.Session != null)
            {
                await AssignConversationAsync(sessionChannel.Session.SessionId, targetChatUser.Identity.UniqueId);
            }
        }

        /// <summary>Agents to offer a live transfer to, plus the departments to queue one for: the
        /// Transfer panel needs both.</summary>
        public async Task<object> GetTransferTargets(string sessionPlaceName, string connectionId)
        {
            // A missing place, a missing connection and a foreign connection all produce the same
            // "Unauthorized connection" error.
            var place = _portalService.Portal.GetPlace(sessionPlaceName);
            var conn = place?.FindConnection(connectionId);
            if (place == null || conn == null || !IsCallerConnection(conn))
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            // Collects online agents other than the caller. GroupBy keeps the first entry per id
            // ignoring case, so an id listed more than once in the channel appears only once.
            var online = _portalService.AgentChannel.GetAllUsers()
                .Where(u => !u.AppearOffline && u.OnlineStatus != "OFFLINE"
                            && !string.Equals(u.Identity.UniqueId, conn.Identity.UniqueId, StringComparison.OrdinalIgnoreCase))
                .GroupBy(u => u.Identity.UniqueId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            var departments = new List<object>();
            if (_departments != null)
            {
                var all = await _departments.GetAllAsync();
                foreach (var dept in all)
                {
                    var members = dept.Agents.Select(a => a.AgentUserId).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    departments.Add(new
                    {
                        id = dept.DepartmentId,
                        name = dept.DepartmentName,
                        online = members.Count == 0 ? online.Count : online.Count(u => members.Contains(u.Identity.UniqueId))
                    });
                }
            }

            // The anonymous object is serialized to the client with an agents list and a
            // departments list.
            return new
            {
                agents = online.Select(u => new { id = u.Identity.UniqueId, name = u.DisplayName, status = u.OnlineStatus }),
                departments
            };
        }

        /// <summary>
        /// Returns the session's customer to the waiting queue for a department and takes the
        /// transferring agent out of the chat.
        /// </summary>
        public async Task TransferToDepartment(string sessionPlaceName, string fromConnectionId, int departmentId)
        {
            // Only session channels can be sent to a department queue. Any other place type
            // reports "Session not found".
            var place = _portalService.Portal.GetPlace(sessionPlaceName) as SupportSessionChannel;
            var fromConn = place?.FindConnection(fromConnectionId);
            if (place == null)
            {
                await Clients.Caller.SendAsync("Error", "Session not found");
                throw new HubException("Session not found");
            }
            if (fromConn == null || !IsCallerConnection(fromConn))
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            // Without a department repository no department can be found, so every department
            // transfer is refused.
            SupportDepartment? department = null;
            if (_departments != null)
            {
                var all = await _departments.GetAllAsync();
                department = all.FirstOrDefault(d => d.DepartmentId == departmentId);
            }
            if (department == null)
            {
                await Clients.Caller.SendAsync("Error", "Department not found");
                throw new HubException("Department not found");
            }

            var routed = department.Agents
                .Select(a => a.AgentUserId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // An empty member set is passed as null, so the queued customer can be taken by any
            // agent. The channel returns false when the customer can no longer be queued, and the
            // transfer is refused.
            if (!_portalService.AgentChannel.ReturnCustomerToQueue(place.Customer, department.DepartmentName,
                    routed.Count > 0 ? routed : null))
            {
                await Clients.Caller.SendAsync("Error", "This chat can no longer be transferred.");
                throw new HubException("Transfer rejected");
            }

            var text = $"Chat transferred to the {department.DepartmentName} team. The next available agent will join shortly.";
            // Same system-line layout as PushSystemLineAsync. The notice goes to every connection
            // in the session, customer included.
            var raw = ChatUtility.JoinMessage("S_USER_MESSAGE", null,
                "system", "system", "System", text, "", "", "", "0", DateTime.UtcNow.Ticks.ToString());

            foreach (var conn in place.GetAllConnections())
            {
                conn.PushMessage(raw);
            }

            // Both places are flushed: the session gets the notice, and the agent channel sends
            // whatever returning the customer to the queue put there.
            await FlushSignalRMessages(place);
            await FlushSignalRMessages(_portalService.AgentChannel);

            var cookie = new ChatCookie { ConnectionId = fromConnectionId, ConnectionKey = fromConn.ConnectionKey };
            var nvc = new NameValueCollection { ["Reason"] = "Close" };
            // The transferring agent is disconnected only after the notice has been flushed, so
            // they also receive it.
            await place.Manager.DisconnectAsync(fromConn.Identity, cookie, nvc);

            RevokeSessionJoin(sessionPlaceName, fromConn.Identity.UniqueId);

            var session = place.Session;
            if (session != null && _conversations != null)
            {
                // The conversation is left unassigned and tagged with the new department. Unlike
                // AssignConversationAsync, these calls are not wrapped in a try, so a failure ends
                // the hub call with an error.
                await _conversations.AssignAsync(session.SessionId, null, Context.GetHttpContext());
                await _conversations.SetDepartmentAsync(session.SessionId, department.DepartmentId);
            }
        }

        /// <summary>
        /// Why a chat can't be handed to this agent, or null if it can. No check is made when no
        /// user repository is available.
        /// </summary>
        private async Task<string?> HandOffRefusalAsync(string targetLogin)
        {
            // Without a user repository no account check is possible, so the hand-off is allowed.
            if (_users == null) return null;

            var target = await _users.GetSampleUserByLoginAsync(targetLogin);

            return HandOffRefusal(targetLogin, target);
        }

        /// <summary>
        /// A chat may only be handed to an agent with an account that has a login name.
        /// </summary>
        public static string? HandOffRefusal(string targetLogin, SampleUser? account)
        {
            // Allowed only when the account exists and its login name is not blank. A missing
            // account or a blank login yields the refusal text naming the requested login.
            if (account != null && !string.IsNullOrWhiteSpace(account.LoginName))
                return null;

            return $"Agent '{targetLogin}' has no active account.";
        }

        private async Task AssignConversationAsync(int sessionId, string agentUserId)
        {
            // Recording the assignee is best effort. A failure is logged and does not undo the
            // accept or transfer that called it.
            if (_conversations == null) return;

            try
            {
                await _conversations.AssignAsync(sessionId, agentUserId, Context.GetHttpContext());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not record assignee for session {SessionId}", sessionId);
            }
        }

        /// <summary>Agent ends a conversation.</summary>
        public async Task EndSession(string sessionPlaceName, string connectionId)
        {
            var place = _portalService.Portal.GetPlace(sessionPlaceName);
            var conn = place?.FindConnection(connectionId);
            if (place == null)
            {
                await Clients.Caller.SendAsync("Error", "Session not found");
                throw new HubException("Session not found");
            }
            if (conn == null)
            {
                await Clients.Caller.SendAsync("Error", "Connection not found");
                throw new HubException("Connection not found");
            }
            if (!IsCallerConnection(conn))
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            // The session id and customer are read before the disconnect, so the later steps use
            // the values that belonged to the open chat.
            int? sessionIdForSummary = null;
            int? endedSessionId = (place as SupportSessionChannel)?.Session?.SessionId;
            SupportCustomerItem? endedCustomer = null;
            // The summary id is set only when a summary service exists and is enabled. It also
            // gates the transcript email, and the CONVERSATION_END payload's session_id is null
            // whenever it is unset.
            if (_summary != null && _summary.IsEnabled && place is SupportSessionChannel sc && sc.Session != null)
            {
                sessionIdForSummary = sc.Session.SessionId;
            }
            if (place is SupportSessionChannel scWebhook)
            {
                endedCustomer = scWebhook.Customer;
            }

            var cookie = new ChatCookie { ConnectionId = connectionId, ConnectionKey = conn.ConnectionKey };
            var nvc = new NameValueCollection { ["Reason"] = "Close" };
            // "Close" is the same reason used by the transfer methods and AgentDisconnect.
            await place.Manager.DisconnectAsync(conn.Identity, cookie, nvc);

            if (endedCustomer != null)
            {
                // The customer is removed from the agent channel by unique id once their session
                // has been closed.
                _portalService.AgentChannel.RemoveCustomer(endedCustomer.Identity.UniqueId);
            }

            // The ending agent's grant for this session is removed after the disconnect.
            RevokeSessionJoin(sessionPlaceName, conn.Identity.UniqueId);

            // Mark the conversation as resolved by the agent.
            if (endedSessionId.HasValue && _conversations != null)
            {
                try
                {
                    // A failure to mark the conversation resolved is logged, and the rest of the
                    // end sequence still runs.
                    await _conversations.OnChatEndedAsync(endedSessionId.Value, endedBy: "agent");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not resolve session {SessionId}", endedSessionId);
                }
            }

            // Queue the AI summary and transcript email so ending the session isn't blocked on them.
            if (sessionIdForSummary.HasValue)
            {
                _summary?.EnqueueSummary(sessionIdForSummary.Value);
                _transcriptMail?.Enqueue(sessionIdForSummary.Value);
            }

            FireWebhook("CONVERSATION_END", new
            {
                agent_id = conn.Identity.UniqueId,
                session_id = sessionIdForSummary,
                customer_name = endedCustomer?.Identity?.DisplayName,
                department = endedCustomer?.Department,
                customer_id = endedCustomer?.Identity?.UniqueId
            });
        }

        /// <summary>Agent disconnects (goes offline).</summary>
        public async Task AgentDisconnect(string connectionId)
        {
            var agentChannel = _portalService.AgentChannel;
            var conn = agentChannel.FindConnection(connectionId);
            if (conn == null)
            {
                await Clients.Caller.SendAsync("Error", "Agent connection not found");
                throw new HubException("Agent connection not found");
            }
            if (!IsCallerConnection(conn))
            {
                await Clients.Caller.SendAsync("Error", "Unauthorized connection");
                throw new HubException("Unauthorized connection");
            }

            var nvc = new NameValueCollection { ["Reason"] = "Close" };
            var cookie = new ChatCookie { ConnectionId = connectionId, ConnectionKey = conn.ConnectionKey };
            // The agent's id and name are copied before the disconnect so the AGENT_OFFLINE
            // webhook can still report them afterwards.
            var agentId = conn.Identity.UniqueId;
            var agentName = conn.Identity.DisplayName;

            await agentChannel.Manager.DisconnectAsync(conn.Identity, cookie, nvc);

            FireWebhook("AGENT_OFFLINE", new
            {
                agent_id = agentId,
                agent_name = agentName
            });
        }

        public override async Task OnConnectedAsync()
        {
            // Users who may manage conversations join the group that receives presence updates for
            // all threads. Membership grants no read access to any thread by itself.
            if (_realtime != null && Context.User != null && Permissions.Can(Context.User, "conversations.manage"))
            {
                await Groups.AddToGroupAsync(Context.ConnectionId, "conversations:all");
            }

            // The base call runs after the optional group membership has been set up.
            await base.OnConnectedAsync();
        }

        /// <summary>
        /// Registers that this connection is looking at a thread and broadcasts the new presence.
        /// Re-checks that the caller may access the thread.
        /// </summary>
        public async Task<object> OpenConversation(int sessionId, string surface)
        {
            // Returns the same not-opened result when the id doesn't exist, access is denied or
            // realtime is absent, so the reply gives nothing away about which thread ids exist.
            var session = await AccessibleSessionAsync(sessionId);
            if (session == null || _realtime == null)
                return new { sessionId, viewers = Array.Empty<object>(), opened = false };

            var agentId = Context.User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var agentName = Context.User?.FindFirstValue(ClaimTypes.Name);

            // The viewer name is the Name claim capped at 60 characters, or the user id when the
            // claim is blank. The surface defaults to "conversations". If Presence.Join refuses,
            // the connection is not added to the group.
            if (!_realtime.Presence.Join(sessionId, Context.ConnectionId, agentId,
                string.IsNullOrWhiteSpace(agentName) ? agentId! : Truncate(agentName, 60), surface ?? "conversations"))
                return new { sessionId, viewers = Array.Empty<object>(), opened = false };

            // The connection joins the thread's viewers group first, and then the updated presence
            // is broadcast.
            await Groups.AddToGroupAsync(Context.ConnectionId, ConversationRealtime.ViewersGroup(sessionId));
            await _realtime.BroadcastPresenceAsync(sessionId);
            return new { sessionId, opened = true };
        }

        public async Task CloseConversation(int sessionId)
        {
            if (_realtime == null) return;

            // Leave the viewers group first, then broadcast the updated presence.
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, ConversationRealtime.ViewersGroup(sessionId));
            // A broadcast is sent only when Leave reports that the connection was registered for
            // this thread.
            if (_realtime.Presence.Leave(sessionId, Context.ConnectionId))
                await _realtime.BroadcastPresenceAsync(sessionId);
        }

        /// <summary>Whether this agent is typing in a thread.</summary>
        public async Task ConversationTyping(int sessionId, bool typing)
        {
            if (_realtime == null) return;

            // The typing state is stamped with the current UTC time, and presence is broadcast
            // only when SetTyping reports a change.
            if (_realtime.Presence.SetTyping(sessionId, Context.ConnectionId, typing, DateTime.UtcNow))
                await _realtime.BroadcastPresenceAsync(sessionId);
        }

        /// <summary>The thread, if this agent is allowed to see it: nothing comes back to
        /// confirm an id that doesn't correspond to one.</summary>
        private async Task<SupportSession?> AccessibleSessionAsync(int sessionId)
        {
            // Returns null for a non-positive id, a missing repository or conversation service, a
            // missing user, an id with no stored session, or access of None.
            if (sessionId <= 0 || _sessions == null || _conversations == null || Context.User == null)
                return null;

            var session = await _sessions.GetByIdAsync(sessionId);
            if (session == null)
                return null;

            return await _conversations.GetAccessAsync(Context.User, session) == ConversationAccess.None
                ? null
                : session;
        }

        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            // Conversations this connection was watching: anyone still here needs telling the
            // viewer has left.
            if (_realtime != null)
            {
                // RemoveConnection returns every thread this connection was viewing, and presence
                // is broadcast again for each one.
                foreach (var sessionId in _realtime.Presence.RemoveConnection(Context.ConnectionId))
                    await _realtime.BroadcastPresenceAsync(sessionId);
            }

            // Find any agent or customer ChatConnection on this SignalR connection and close it
            var disconnectedAgents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Every place is scanned. The break stops at the first connection bound to this
            // socket, so at most one chat connection per place is closed.
            foreach (var place in _portalService.Portal.GetAllPlaces())
            {
                foreach (var conn in place.GetAllConnections())
                {
                    if (conn.SignalRConnectionId == Context.ConnectionId)
                    {
                        // Only non-anonymous connections in the agent channel count as agents
                        // going offline. The dictionary keeps one webhook per agent id, ignoring
                        // case.
                        if (place is SupportAgentChannel && !conn.Identity.IsAnonymous)
                        {
                            disconnectedAgents[conn.Identity.UniqueId] = conn.Identity.DisplayName;
                        }

                        place.Manager.ClosePlaceConnection(conn, "BYCLIENT");
                        break;
                    }
                }
            }

            foreach (var agent in disconnectedAgents)
            {
                FireWebhook("AGENT_OFFLINE", new
                {
                    agent_id = agent.Key,
                    agent_name = agent.Value
                });
            }

            await base.OnDisconnectedAsync(exception);
        }

        // ----- Private helpers -----

        private async Task ForwardResponseMessages(ChatPlace place, ChatConnection conn, ChatResponse response)
        {
            // Nothing is sent when the response is empty or the connection has no SignalR binding.
            if (response.Messages.Count == 0)
            {
                return;
            }

            if (conn.SignalRConnectionId == null)
            {
                return;
            }

            // Session channels send "SessionMessage" with the place name; others send "Message".
            var isSessionChannel = place is SupportSessionChannel;

            // Responses go only to the originating connection, using the session or agent event
            // shape that matches the place.
            foreach (var msg in response.Messages)
            {
                if (isSessionChannel)
                {
                    await Clients.Client(conn.SignalRConnectionId).SendAsync("SessionMessage", place.PlaceName, msg);
                }
                else
                {
                    await Clients.Client(conn.SignalRConnectionId).SendAsync("Message", msg);
                }
            }
        }

        /// <summary>
        /// Every SignalR-bound connection in the place has its queue drained and sent. Connections
        /// on other transports are left untouched.
        /// </summary>
        private async Task FlushSignalRMessages(ChatPlace place)
        {
            var isSessionChannel = place is SupportSessionChannel;

            foreach (var conn in place.GetAllConnections())
            {
                if (conn.Transport == TransportType.SignalR && conn.SignalRConnectionId != null)
                {
                    var messages = conn.DrainMessages();
                    foreach (var msg in messages)
                    {
                        if (isSessionChannel)
                        {
                            await Clients.Client(conn.SignalRConnectionId).SendAsync("SessionMessage", place.PlaceName, msg);
                        }
                        else
                        {
                            await Clients.Client(conn.SignalRConnectionId).SendAsync("Message", msg);
                        }
                    }
                }
            }
        }

        private bool IsAuthenticatedAgent(string requestedUserId, out string? displayName)
        {
            // The display name is set from the Name claim even when the method returns false.
            displayName = Context.User?.FindFirstValue(ClaimTypes.Name);
            var authenticatedUserId = Context.User?.FindFirstValue(ClaimTypes.NameIdentifier);

            // A caller without a NameIdentifier claim never passes, whatever id they request.
            if (string.IsNullOrWhiteSpace(authenticatedUserId))
            {
                return false;
            }

            // Ids are compared ignoring case, so a claim of "Agent1" matches a request for
            // "agent1".
            return string.Equals(authenticatedUserId, requestedUserId, StringComparison.OrdinalIgnoreCase);
        }

        private async Task<int> LoadMaxSessionsAsync()
        {
            // Without a settings repository the method returns 0, and AcceptCustomer passes that 0
            // to the manager.
            if (_settings == null)
            {
                return 0;
            }

            try
            {
                var raw = await _settings.LoadSettingAsync("MaxSessions");
                // Per-agent capacities are parsed from settings and adjusted by whether the paid
                // capacity feature is enabled. Effective then picks the caller's value, using the
                // parsed global MaxSessions as well.
                var capacities = AgentCapacity.ForTier(
                    AgentCapacity.Parse(await _settings.LoadSettingAsync("Agents.Capacity")),
                    _gate?.IsEnabled(PaidFeature.AgentCapacity) ?? false);
                return AgentCapacity.Effective(
                    Context.User?.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty,
                    capacities,
                    AgentCapacity.ParseGlobal(raw));
            }
            catch (Exception ex)
            {
                // A settings failure is logged and also produces 0, so the accept still goes
                // ahead.
                _logger.LogWarning(ex, "Failed to load MaxSessions for agent accept capacity check");
                return 0;
            }
        }

        private bool IsCallerConnection(ChatConnection conn)
        {
            // Ordinal comparison with the caller's connection id. A chat connection with no
            // SignalR binding never matches.
            return string.Equals(conn.SignalRConnectionId, Context.ConnectionId, StringComparison.Ordinal);
        }

        /// <summary>
        /// The only statuses agents may set, matched ignoring case.
        /// </summary>
        private static readonly HashSet<string> AllowedOnlineStatuses = new(StringComparer.OrdinalIgnoreCase)
        {
            "ONLINE",
            "AWAY",
            "BUSY",
            "OFFLINE"
        };

        /// <summary>
        /// Returns true with null for a blank status. Otherwise it trims and upper-cases the value
        /// and accepts it only if it is in the allowed set. For example, " away " becomes "AWAY",
        /// while "idle" returns false.
        /// </summary>
        private static bool TryNormalizeOnlineStatus(string? status, out string? normalized)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(status))
            {
                return true;
            }

            var candidate = status.Trim().ToUpperInvariant();
            if (!AllowedOnlineStatuses.Contains(candidate))
            {
                return false;
            }

            normalized = candidate;
            return true;
        }

        /// <summary>
        /// Stores a grant in the shared static store so a later JoinSession for this place and user
        /// passes.
        /// </summary>
        private static void AuthorizeSessionJoin(string placeName, string userId)
        {
            SessionJoinAuthorizations.Authorize(placeName, userId);
        }

        /// <summary>
        /// The check JoinSession runs after the identity check, against the same shared store.
        /// </summary>
        private static bool IsSessionJoinAuthorized(string placeName, string userId)
        {
            return SessionJoinAuthorizations.IsAuthorized(placeName, userId);
        }

        /// <summary>
        /// Removes the grant when an agent leaves, is transferred out of or ends a session.
        /// </summary>
        private static void RevokeSessionJoin(string placeName, string userId)
        {
            SessionJoinAuthorizations.Revoke(placeName, userId);
        }

        private static string Truncate(string value, int maxChars)
        {
            // Keeps the first maxChars UTF-16 characters. For example, Truncate("abcdef", 4) gives
            // "abcd", and a value already at or under the limit is returned as it is.
            return value.Length <= maxChars ? value : value[..maxChars];
        }
    }
}
