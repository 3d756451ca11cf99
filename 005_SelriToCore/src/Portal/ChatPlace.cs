using System.Collections.Specialized;
using Microsoft.Extensions.Logging;

namespace SelriTo.Core.Portal;

/// <summary>A user present in a place, with all of their connections to it.</summary>
public sealed class ChatPlaceUser
{
    internal readonly List<ChatConnection> Connections = new();

    internal ChatPlaceUser(ChatPlace place, ChatIdentity identity, bool isAgent)
    {
        Place = place;
        Identity = identity;
        IsAgent = isAgent;
    }

    public ChatPlace Place { get; }
    public ChatIdentity Identity { get; }
    public string DisplayName => Identity.DisplayName;
    public bool IsAgent { get; }
    /// <summary>ONLINE, AWAY, BUSY or OFFLINE.</summary>
    public string OnlineStatus { get; set; } = "ONLINE";
    /// <summary>Connected, but shown to visitors and colleagues as offline.</summary>
    public bool AppearOffline { get; set; }

    public ChatConnection[] GetConnections()
    {
        lock (Place.Gate) return Connections.ToArray();
    }
}

/// <summary>
/// A room of the portal: its users and connections, and the hooks through which a kind of place
/// (the agent channel, a support session) decides who may enter and what messages do.
/// </summary>
public abstract class ChatPlace
{
    private readonly List<ChatPlaceUser> _users = new();
    private readonly Dictionary<string, ChatConnection> _connections = new(StringComparer.Ordinal);

    protected ChatPlace() => Manager = new ChatPlaceManager(this);

    public string PlaceName { get; set; } = "";
    public ChatPortal? Portal { get; internal set; }
    public ChatPlaceManager Manager { get; }
    /// <summary>Guards the user and connection lists (and a subclass's own state).</summary>
    protected internal object Gate { get; } = new();
    /// <summary>When the last connection left, or when the place was made if none ever came.</summary>
    public DateTime EmptySince { get; private set; } = DateTime.UtcNow;
    protected ILogger? Logger => Portal?.Logger;

    public int UserCount { get { lock (Gate) return _users.Count; } }
    public int ConnectionCount { get { lock (Gate) return _connections.Count; } }

    public ChatPlaceUser[] GetAllUsers() { lock (Gate) return _users.ToArray(); }
    public ChatConnection[] GetAllConnections() { lock (Gate) return _connections.Values.ToArray(); }

    public ChatPlaceUser? FindUser(string? uniqueId)
    {
        if (string.IsNullOrEmpty(uniqueId)) return null;
        lock (Gate)
            return _users.FirstOrDefault(u => string.Equals(u.Identity.UniqueId, uniqueId, StringComparison.OrdinalIgnoreCase));
    }

    public ChatConnection? FindConnection(string? connectionId)
    {
        if (string.IsNullOrEmpty(connectionId)) return null;
        lock (Gate) return _connections.GetValueOrDefault(connectionId);
    }

    /// <summary>Detaches a connection without telling anyone; returns its user when it was the user's last.</summary>
    public ChatPlaceUser? RemoveConnection(ChatConnection connection)
    {
        lock (Gate)
        {
            if (!_connections.Remove(connection.ConnectionId)) return null;
            var user = connection.PlaceUser;
            connection.PlaceUser = null;
            if (_connections.Count == 0) EmptySince = DateTime.UtcNow;
            if (user == null) return null;
            user.Connections.Remove(connection);
            if (user.Connections.Count > 0) return null;
            _users.Remove(user);
            return user;
        }
    }

    /// <summary>Queues a message on every connection, or on those the filter picks.</summary>
    public void Broadcast(string message, Func<ChatConnection, bool>? to = null)
    {
        foreach (var c in GetAllConnections())
            if (to == null || to(c)) c.PushMessage(message);
    }

    internal ChatConnection Attach(ChatIdentity identity, out bool newUser)
    {
        lock (Gate)
        {
            var user = _users.FirstOrDefault(u => string.Equals(u.Identity.UniqueId, identity.UniqueId, StringComparison.OrdinalIgnoreCase));
            newUser = user == null;
            if (user == null) _users.Add(user = new ChatPlaceUser(this, identity, IsAgent(identity)));
            var connection = new ChatConnection(this, user);
            user.Connections.Add(connection);
            _connections[connection.ConnectionId] = connection;
            return connection;
        }
    }

    /// <summary>The user's message line: the S_USER_MESSAGE every place speaks.</summary>
    public static string UserMessage(string senderId, string connectionId, string senderName, string? text,
        string? html = null, string? messageId = null, string? interactive = null, DateTime? at = null) =>
        ChatUtility.JoinMessage("S_USER_MESSAGE", null, senderId, connectionId, senderName, text ?? "", html ?? "",
            messageId ?? "", interactive ?? "", "0", (at ?? DateTime.UtcNow).Ticks.ToString());

    /// <summary>The user line colleagues see: id, name, agent flag, status, appear-offline flag.</summary>
    protected static string UserItem(string command, ChatPlaceUser user, string? reason = null) =>
        ChatUtility.JoinMessage(command, user.Identity.UniqueId, "USER", user.Identity.UniqueId, user.DisplayName,
            user.IsAgent ? "1" : "0", user.OnlineStatus, user.AppearOffline ? "1" : "0", reason ?? "");

    // ---- hooks ------------------------------------------------------------------------------

    /// <summary>Whether a caller joins as an agent; signed-in callers are agents.</summary>
    protected internal virtual bool IsAgent(ChatIdentity identity) => !identity.IsAnonymous;

    /// <summary>A refusal return code for a new connection, or null to let it in.</summary>
    protected internal virtual Task<string?> AdmitAsync(ChatIdentity identity, NameValueCollection nvc) =>
        Task.FromResult<string?>(null);

    /// <summary>Fills the newcomer's first reply and tells the others.</summary>
    protected internal virtual Task OnConnectedAsync(ChatConnection connection, bool newUser, NameValueCollection nvc,
        ChatResponse response)
    {
        foreach (var u in GetAllUsers())
            if (u != connection.PlaceUser) response.Messages.Add(UserItem("S_USER_ADDED", u));
        if (newUser)
            Broadcast(UserItem("S_USER_ADDED", connection.PlaceUser!), c => c != connection);
        return Task.CompletedTask;
    }

    /// <summary>After a connection closed; <paramref name="leftUser"/> is set when it was the user's last.</summary>
    protected internal virtual void OnConnectionClosed(ChatConnection connection, ChatPlaceUser? leftUser, string reason)
    {
        if (leftUser != null) Broadcast(UserItem("S_USER_REMOVED", leftUser, reason));
    }

    /// <summary>
    /// One message a client sent (fields as split: command, key, values). The defaults: typing
    /// and status changes are passed on, a plain message goes to everyone.
    /// </summary>
    protected internal virtual Task OnMessageAsync(ChatConnection connection, string[] fields, NameValueCollection nvc,
        ChatResponse response)
    {
        var user = connection.PlaceUser;
        if (user == null) return Task.CompletedTask;
        switch (fields[0])
        {
            case "C_USER_TYPING":
                Broadcast(ChatUtility.JoinMessage("S_USER_TYPING", null, user.Identity.UniqueId, user.DisplayName),
                    c => c.PlaceUser != user);
                break;
            case "C_USER_COMMAND" when Field(fields, 0) == "ONLINESTATUS":
                var status = Field(fields, 1).Trim().ToUpperInvariant();
                if (status is "ONLINE" or "AWAY" or "BUSY" or "OFFLINE")
                {
                    user.OnlineStatus = status;
                    Broadcast(UserItem("S_USER_UPDATED", user));
                }
                break;
            case "C_USER_MESSAGE":
                var text = Field(fields, 0);
                if (text.Length == 0) break;
                var html = connection.Transport == TransportType.SignalR ? Field(fields, 1) : ChatHtmlSanitizer.Sanitize(Field(fields, 1));
                var line = UserMessage(user.Identity.UniqueId, connection.ConnectionId, user.DisplayName, text, html);
                Broadcast(line, c => c != connection);
                response.Messages.Add(line);
                break;
        }
        return Task.CompletedTask;
    }

    /// <summary>Housekeeping: legacy connections that stopped polling are closed.</summary>
    protected internal virtual void Maintain(DateTime now)
    {
        foreach (var c in GetAllConnections())
            if (c.Transport == TransportType.Ajax && now - c.LastActive > AjaxTimeout)
                Manager.ClosePlaceConnection(c, "TIMEOUT");
    }

    /// <summary>True when the portal may drop this place.</summary>
    protected internal virtual bool IsExpired(DateTime now) => false;

    /// <summary>How long a legacy connection may go without a call.</summary>
    public static readonly TimeSpan AjaxTimeout = TimeSpan.FromSeconds(90);

    /// <summary>The value fields after the command and key; missing ones read as empty.</summary>
    protected static string Field(string[] fields, int index) =>
        index + 2 < fields.Length ? fields[index + 2] : "";
}

/// <summary>The calls a client makes on a place: connect, sync (send and receive), disconnect.</summary>
public sealed class ChatPlaceManager
{
    private readonly ChatPlace _place;

    internal ChatPlaceManager(ChatPlace place) => _place = place;

    public async Task<ChatResponse> ConnectAsync(ChatIdentity identity, ChatCookie cookie, NameValueCollection? nvc = null)
    {
        nvc ??= new NameValueCollection();
        var existing = Resolve(cookie);
        if (existing != null)
        {
            // A legacy client reconnecting with its cookie keeps its connection.
            existing.LastActive = DateTime.UtcNow;
            var again = Ready(existing, cookie);
            again.Messages.AddRange(existing.TakeForPoll(cookie.AckSeq, out var seq));
            again.Cookie.Seq = seq;
            return again;
        }

        var refusal = await _place.AdmitAsync(identity, nvc);
        if (refusal != null) return new ChatResponse { ReturnCode = refusal, Cookie = cookie };

        var connection = _place.Attach(identity, out var newUser);
        var response = Ready(connection, cookie);
        try
        {
            await _place.OnConnectedAsync(connection, newUser, nvc, response);
        }
        catch
        {
            ClosePlaceConnection(connection, "ERROR");
            throw;
        }
        return response;
    }

    public Task<ChatResponse> DisconnectAsync(ChatIdentity identity, ChatCookie cookie, NameValueCollection? nvc = null)
    {
        var connection = Resolve(cookie);
        if (connection == null)
            return Task.FromResult(new ChatResponse { ReturnCode = "NOCONNECTION", Cookie = cookie });
        var reason = nvc?["Reason"];
        ClosePlaceConnection(connection, string.IsNullOrWhiteSpace(reason) ? "BYCLIENT" : reason);
        return Task.FromResult(new ChatResponse { ReturnCode = "OK", Cookie = cookie });
    }

    /// <summary>
    /// Handles each message in <paramref name="args"/>, then (unless SENDONLY=1) returns the
    /// connection's queued messages.
    /// </summary>
    public async Task<ChatResponse> SyncDataAsync(ChatIdentity identity, ChatCookie cookie, string[] args,
        NameValueCollection? nvc = null)
    {
        nvc ??= new NameValueCollection();
        var connection = Resolve(cookie);
        if (connection == null)
            return new ChatResponse { ReturnCode = "NOCONNECTION", Cookie = cookie };

        connection.LastActive = DateTime.UtcNow;
        var response = Ready(connection, cookie);
        response.ReturnCode = "OK";
        foreach (var arg in args ?? [])
        {
            var fields = ChatUtility.SplitMessage(arg);
            if (fields.Length == 0 || fields[0].Length == 0) continue;
            await _place.OnMessageAsync(connection, fields, nvc, response);
        }

        if (nvc["SENDONLY"] != "1")
        {
            response.Messages.AddRange(connection.TakeForPoll(cookie.AckSeq, out var seq));
            response.Cookie.Seq = seq;
        }
        return response;
    }

    /// <summary>Takes a connection out of the place and tells the place why.</summary>
    public void ClosePlaceConnection(ChatConnection connection, string reason)
    {
        if (connection.Place != _place || _place.FindConnection(connection.ConnectionId) != connection) return;
        var leftUser = _place.RemoveConnection(connection);
        connection.Close();
        try
        {
            _place.OnConnectionClosed(connection, leftUser, reason);
        }
        catch (Exception ex)
        {
            _place.Portal?.Logger?.LogWarning(ex, "Closing a connection of {Place} failed", _place.PlaceName);
        }
    }

    /// <summary>The cookie's connection, when its key matches.</summary>
    private ChatConnection? Resolve(ChatCookie cookie)
    {
        var connection = _place.FindConnection(cookie.ConnectionId);
        return connection != null && connection.ConnectionKey == cookie.ConnectionKey && !connection.IsClosed
            ? connection : null;
    }

    private static ChatResponse Ready(ChatConnection connection, ChatCookie cookie) => new()
    {
        ReturnCode = "READY",
        Cookie = new ChatCookie
        {
            ConnectionId = connection.ConnectionId,
            ConnectionKey = connection.ConnectionKey,
            GuestName = connection.Identity.IsAnonymous ? connection.Identity.DisplayName : cookie.GuestName,
            Password = cookie.Password,
            ResponseId = cookie.ResponseId + 1,
        }
    };
}
