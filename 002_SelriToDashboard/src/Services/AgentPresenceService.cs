using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Services;

/// <summary>
/// The agent workspace's real-time channel to the chat server. Connects while the operator is signed in,
/// tells the server which conversations they have open, tracks who else is viewing them and raises
/// desktop notifications for events that need the agent's attention.
/// </summary>
public sealed class AgentPresenceService : IAsyncDisposable
{
    private const char Sep = '\u0001';

    private readonly JwtAuthStateProvider _auth;
    private readonly IJSRuntime _js;

    private HubConnection? _hub;
    private string? _agentConnectionId;
    private string? _lastToken;
    private long _hubErrorVersion;
    private string? _lastHubError;
    private readonly object _hubErrorLock = new();

    private readonly HashSet<string> _notifiedVisitors = new(StringComparer.Ordinal);
    private readonly HashSet<string> _seenEvents = new(StringComparer.Ordinal);
    private readonly Queue<string> _seenOrder = new();
    // Conversations this tab has opened, and how each is presented — remembered so a reconnect
    // re-announces every open chat, exactly as registration re-establishes the agent channel.
    private readonly Dictionary<int, string> _openConversations = new();
    // Who else is looking at each conversation, as the server last reported it.
    private readonly Dictionary<int, List<ConversationViewerInfo>> _presence = new();
    // When we last told the server we're composing, per conversation, so typing
    // ticks at most once every few seconds rather than on every keystroke.
    private readonly Dictionary<int, DateTime> _composingSent = new();
    // When the presence snapshot for a conversation last arrived.
    private readonly Dictionary<int, DateTime> _presenceAt = new();

    public AgentPresenceService(JwtAuthStateProvider auth, IJSRuntime js)
    {
        _auth = auth;
        _js = js;
    }

    public event Action? InboxChanged;
    public event Action<ConversationActivityEvent>? ConversationActivity;
    public event Action<int>? ConversationPresenceChanged;

    /// <summary>Other agents currently looking at this conversation.</summary>
    public IReadOnlyList<ConversationViewerInfo> ViewersOf(int sessionId)
    {
        if (!_presence.TryGetValue(sessionId, out var viewers))
        {
            return Array.Empty<ConversationViewerInfo>();
        }
        // A viewer who closed their tab without a clean leave must not linger as "typing" forever:
        // a snapshot older than the heartbeat window clears any typing flag it carried.
        var stale = !_presenceAt.TryGetValue(sessionId, out var at) ||
                    (DateTime.UtcNow - at).TotalSeconds > 8;
        // The signed-in agent is filtered out by user id, ignoring case, so the list only ever
        // holds other agents.
        return viewers
            .Where(v => !string.Equals(v.UserId, _auth.CurrentUser?.UserId, StringComparison.OrdinalIgnoreCase))
            .Select(v => stale && v.Typing ? v with { Typing = false } : v)
            .ToList();
    }

    /// <summary>Idempotent: call on login and once the operator has a token. Replaces a stale link after re-login.</summary>
    public async Task EnsureConnectedAsync(string baseUri)
    {
        if (_auth.Token is null || _auth.CurrentUser is null)
        {
            return;
        }
        // Reconnects only when there is no live connection or the token has changed since the last
        // connect. A re-login with a new token always replaces the old link.
        if (_hub is not null && _hub.State == HubConnectionState.Connected && _lastToken == _auth.Token)
        {
            return;
        }

        // Tearing down first sends AgentDisconnect for the previous connection id, so the server
        // does not keep a stale agent session alongside the new one.
        await DisposeHubAsync();
        _lastToken = _auth.Token;

        var uri = new Uri(baseUri);
        // The token travels in the query string as access_token, escaped so that characters such
        // as '+' or '=' survive the URL.
        var hubUrl = $"{uri.Scheme}://{uri.Authority}/hubs/chat?access_token={Uri.EscapeDataString(_auth.Token)}";

        _hub = new HubConnectionBuilder()
            .WithUrl(hubUrl)
            .WithAutomaticReconnect()
            .Build();

        // The payload is re-serialized and parsed because it is bound as object; only
        // "connectionId" is read. Registration later uses it to mark presence and to disconnect
        // cleanly.
        _hub.On<object>("Connected", data =>
        {
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(data));
            if (doc.RootElement.TryGetProperty("connectionId", out var cid))
            {
                _agentConnectionId = cid.GetString();
            }
        });
        _hub.On<string>("Error", error =>
        {
            lock (_hubErrorLock)
            {
                _lastHubError = error;
                // The version counter lets a caller detect that an error arrived during its own
                // call, even if the message text repeats an earlier one.
                _hubErrorVersion++;
            }
        });
        _hub.On<string>("Message", OnRawMessage);
        _hub.On<JsonElement>("MentionCreated", data => Announce(
            "You were mentioned",
            $"{ReadString(data, "byName") ?? ReadString(data, "by") ?? "A colleague"}: {ReadString(data, "preview")}"));
        _hub.On<JsonElement>("ConversationAssigned", data => Announce(
            "Conversation assigned to you",
            $"{ReadString(data, "displayName") ?? "A visitor"} (from {ReadString(data, "by") ?? "a colleague"})"));
        _hub.On<JsonElement>("ConversationReopened", data => Announce(
            "Conversation reopened",
            $"{ReadString(data, "displayName") ?? "A visitor"} needs attention again"));
        _hub.On<JsonElement>("ChatAutoAssigned", data => Announce(
            "New chat assigned to you",
            $"{ReadString(data, "customerName") ?? "A visitor"} - open Live Chat to answer"));
        _hub.On<JsonElement>("SlaBreached", data =>
        {
            // Underscores in the kind are turned into spaces for display; a missing kind reads as
            // "target".
            var kind = ReadString(data, "kind")?.Replace('_', ' ') ?? "target";
            Announce("SLA target missed", $"{ReadString(data, "displayName") ?? "A conversation"}: {kind} ({ReadString(data, "policy")})");
        });
        _hub.On<JsonElement>("ConversationActivity", data =>
        {
            var eventId = ReadString(data, "eventId");
            if (eventId is not null)
            {
                lock (_seenEvents)
                {
                    // Add returns false for an id already seen, so a repeated delivery of the same
                    // activity event (for example after a reconnect) is dropped before any
                    // subscriber sees it.
                    if (!_seenEvents.Add(eventId))
                    {
                        return;
                    }
                    _seenOrder.Enqueue(eventId);
                    // Keeps only the last 200 event ids: the queue records arrival order, so the
                    // oldest id is evicted first. A duplicate arriving after 200 newer events
                    // would be raised again.
                    while (_seenOrder.Count > 200)
                    {
                        _seenEvents.Remove(_seenOrder.Dequeue());
                    }
                }
            }

            if (!data.TryGetProperty("sessionId", out var sid) || !sid.TryGetInt32(out var sessionId))
            {
                return;
            }
            ConversationActivity?.Invoke(new ConversationActivityEvent(
                sessionId,
                ReadString(data, "kind") ?? "message",
                ReadString(data, "preview"),
                ReadString(data, "by")));
        });
        _hub.On<JsonElement>("ConversationPresence", data =>
        {
            if (!data.TryGetProperty("sessionId", out var sid) || !sid.TryGetInt32(out var sessionId))
            {
                return;
            }
            var viewers = new List<ConversationViewerInfo>();
            if (data.TryGetProperty("viewers", out var vs) && vs.ValueKind == JsonValueKind.Array)
            {
                foreach (var v in vs.EnumerateArray())
                {
                    var userId = ReadString(v, "userId");
                    if (string.IsNullOrEmpty(userId))
                    {
                        continue;
                    }
                    // A missing display name falls back to the user id, and the surface defaults
                    // to "conversations". Typing is true only for a JSON true value.
                    viewers.Add(new ConversationViewerInfo(
                        userId,
                        ReadString(v, "displayName") ?? userId,
                        v.TryGetProperty("typing", out var t) && t.ValueKind == JsonValueKind.True,
                        ReadString(v, "surface") ?? "conversations"));
                }
            }
            // Each snapshot replaces the whole viewer list for that session, and the arrival time
            // is stamped so ViewersOf can tell when it has gone stale.
            _presence[sessionId] = viewers;
            _presenceAt[sessionId] = DateTime.UtcNow;
            ConversationPresenceChanged?.Invoke(sessionId);
        });

        // Automatic reconnect yields a new server connection, so the agent must register again
        // before the open conversations are re-announced to it.
        _hub.Reconnected += async _ =>
        {
            await RegisterAsync();
            // Re-open every conversation this tab has open: the server forgot them with the connection.
            foreach (var (sessionId, surface) in _openConversations.ToList())
            {
                try
                {
                    await _hub.InvokeAsync<JsonElement>("OpenConversation", sessionId, surface);
                }
                catch
                {
                    // Best effort.
                }
            }
        };

        await _hub.StartAsync();
        // Registration happens only after StartAsync, since invoking on a connection that is not
        // started would fail.
        await RegisterAsync();

        // Announce conversations that were opened before the connection was up.
        foreach (var (sessionId, surface) in _openConversations.ToList())
        {
            try
            {
                await _hub.InvokeAsync<JsonElement>("OpenConversation", sessionId, surface);
            }
            catch
            {
                // Best effort.
            }
        }
    }

    /// <summary>
    /// The agent is looking at this conversation: tell the server. Remembers the open so a
    /// reconnect can re-announce it.
    /// </summary>
    public async Task OpenConversationAsync(int sessionId, string surface)
    {
        // The conversation is recorded even while disconnected, so the next connect or reconnect
        // announces it.
        _openConversations[sessionId] = surface;
        if (_hub is not { State: HubConnectionState.Connected })
        {
            return;
        }
        try
        {
            await _hub.InvokeAsync<JsonElement>("OpenConversation", sessionId, surface);
        }
        catch
        {
            // Best effort.
        }
    }

    public async Task CloseConversationAsync(int sessionId)
    {
        // All per-conversation state is cleared locally first, so a failed or skipped server call
        // still leaves no stale viewers or typing timer behind.
        _openConversations.Remove(sessionId);
        _composingSent.Remove(sessionId);
        _presence.Remove(sessionId);
        _presenceAt.Remove(sessionId);
        if (_hub is not { State: HubConnectionState.Connected })
        {
            return;
        }
        try
        {
            await _hub.InvokeAsync("CloseConversation", sessionId);
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Tell the server — and so the other agents looking at this conversation — that this agent is
    /// composing a reply. Throttled to one "typing" tick every few seconds so a burst of keystrokes
    /// is one event; call it freely, the filtering is here.
    /// </summary>
    public void NoteComposing(int sessionId)
    {
        // Typing is sent only for conversations this tab has open and only while connected.
        // Otherwise the call is a silent no-op.
        if (_hub is not { State: HubConnectionState.Connected } || !_openConversations.ContainsKey(sessionId))
        {
            return;
        }
        var now = DateTime.UtcNow;
        // Throttle: if a tick went out 2 seconds ago, this call is skipped. After 3 seconds or
        // more, a new tick is sent and the timestamp is reset.
        if (_composingSent.TryGetValue(sessionId, out var last) && (now - last).TotalSeconds < 3)
        {
            return;
        }
        _composingSent[sessionId] = now;
        // The connection is captured locally so that a later DisposeHubAsync setting _hub to null
        // cannot affect the background invoke.
        var hub = _hub;
        _ = Task.Run(async () =>
        {
            try
            {
                await hub.InvokeAsync("ConversationTyping", sessionId, true);
            }
            catch
            {
                // Best effort.
            }
        });
    }

    /// <summary>Stop the "composing" indicator — call when the draft is sent or abandoned.</summary>
    public void StopComposing(int sessionId)
    {
        // A stop is sent only if a start was recorded, so repeated stops, or a stop without any
        // typing, send nothing.
        if (!_composingSent.Remove(sessionId) ||
            _hub is not { State: HubConnectionState.Connected })
        {
            return;
        }
        var hub = _hub;
        _ = Task.Run(async () =>
        {
            try
            {
                await hub.InvokeAsync("ConversationTyping", sessionId, false);
            }
            catch
            {
                // Best effort.
            }
        });
    }

    private void Announce(string title, string body)
    {
        // Fire-and-forget: a denied permission or unavailable API must not break the list refresh.
        try
        {
            // The body is cut to 160 characters before it reaches the notification.
            _ = _js.InvokeVoidAsync("SelriToDom.notify", title, body.Length > 160 ? body[..160] : body);
        }
        catch
        {
        }

        InboxChanged?.Invoke();
    }

    private static string? ReadString(JsonElement data, string name) =>
        data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public async Task DisconnectAsync()
    {
        _lastToken = null;
        await DisposeHubAsync();
    }

    private async Task RegisterAsync()
    {
        if (_hub is null || _auth.CurrentUser is null)
        {
            return;
        }

        await InvokeAndWatchHubErrorAsync(() => _hub.InvokeAsync(
            "AgentConnect",
            _auth.CurrentUser.UserId,
            _auth.CurrentUser.DisplayName,
            "ONLINE"));
        // This is skipped if the "Connected" callback has not yet supplied an id.
        if (_agentConnectionId is not null)
        {
            try
            {
                await _hub.InvokeAsync("MarkPresenceOnly", _agentConnectionId);
            }
            catch
            {
                // Best effort.
            }
        }
    }

    private async Task InvokeAndWatchHubErrorAsync(Func<Task> invoke)
    {
        long before;
        lock (_hubErrorLock)
        {
            before = _hubErrorVersion;
        }
        await invoke();
        // Hub errors arrive on the separate "Error" callback rather than as an invoke failure, so
        // this waits 150 ms for one to land. A version bump in that window means the invoke was
        // rejected, and the error is rethrown here.
        await Task.Delay(150);
        lock (_hubErrorLock)
        {
            if (_hubErrorVersion > before)
            {
                throw new InvalidOperationException(_lastHubError ?? "Hub operation failed");
            }
        }
    }

    private async Task DisposeHubAsync()
    {
        if (_hub is null)
        {
            return;
        }
        if (_agentConnectionId is not null)
        {
            try
            {
                await _hub.InvokeAsync("AgentDisconnect", _agentConnectionId);
            }
            catch
            {
                // Best effort.
            }
        }
        try
        {
            await _hub.DisposeAsync();
        }
        catch
        {
            // Ignore: the connection may already be gone.
        }
        // Both fields are cleared after disposal, so a later connect cannot send AgentDisconnect
        // with the old connection id.
        _hub = null;
        _agentConnectionId = null;
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeHubAsync();
    }

    // ------------------------------------------------------------------
    // Raw wire protocol: new-visitor announcements
    // ------------------------------------------------------------------

    private void OnRawMessage(string raw)
    {
        try
        {
            // Fields are split on the U+0001 separator; a frame with fewer than 14 fields cannot
            // carry the customer name and status read below, so it is dropped.
            var fields = raw.Split(Sep);
            if (fields.Length < 14)
            {
                return;
            }
            if (fields[0] != "S_ITEM_ADDED" && fields[0] != "S_ITEM_UPDATED")
            {
                return;
            }
            if (fields[2] != "CUSTOMER")
            {
                return;
            }

            var sessionId = fields[7];
            var customerName = fields[10];
            var chatBit = fields[13];

            // A session must be announced once even though updates and adds both arrive.
            var waiting = chatBit == "WAIT" || chatBit == "GOSERVICE";
            // The set is never pruned, so each session id raises at most one alert for the
            // lifetime of this service.
            if (string.IsNullOrEmpty(sessionId) || !waiting || !_notifiedVisitors.Add(sessionId))
            {
                return;
            }

            _ = _js.InvokeVoidAsync(
                "SelriToDom.notify",
                "New chat request",
                string.IsNullOrWhiteSpace(customerName) ? "A visitor is waiting" : $"{customerName} is waiting");
        }
        catch
        {
            // A malformed frame must never surface as an unhandled hub error.
        }
    }
}
