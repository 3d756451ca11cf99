namespace SelriTo.Core.Portal;

/// <summary>
/// One client link to a place. Messages for it are queued here and leave either by a legacy
/// poll or by the SignalR push, each with a sequence number the legacy client acknowledges.
/// </summary>
public sealed class ChatConnection
{
    /// <summary>Oldest messages are dropped past this, so a client that never reads cannot grow memory.</summary>
    public const int MaxQueuedMessages = 500;

    private readonly object _gate = new();
    private readonly List<(long Seq, string Message)> _queue = new();
    private long _seq;

    internal ChatConnection(ChatPlace place, ChatPlaceUser user)
    {
        Place = place;
        PlaceUser = user;
        Identity = user.Identity;
        LastActive = DateTime.UtcNow;
    }

    public string ConnectionId { get; } = Guid.NewGuid().ToString("N");
    public Guid ConnectionKey { get; } = Guid.NewGuid();
    public ChatPlace Place { get; }
    /// <summary>The user this connection belongs to; null once it is detached from its place.</summary>
    public ChatPlaceUser? PlaceUser { get; internal set; }
    public ChatIdentity Identity { get; }
    public TransportType Transport { get; set; } = TransportType.Ajax;
    public string? SignalRConnectionId { get; set; }
    /// <summary>An agent link kept for presence only: it is not sent session invites.</summary>
    public bool PresenceOnly { get; set; }
    public DateTime LastActive { get; internal set; }
    public bool IsClosed { get; private set; }

    public void PushMessage(string message)
    {
        lock (_gate)
        {
            if (IsClosed) return;
            _queue.Add((++_seq, message));
            if (_queue.Count > MaxQueuedMessages) _queue.RemoveRange(0, _queue.Count - MaxQueuedMessages);
        }
    }

    /// <summary>Takes every queued message; a failed delivery afterwards loses them.</summary>
    public IReadOnlyList<string> DrainMessages()
    {
        lock (_gate) return DrainLocked();
    }

    /// <summary>
    /// The legacy poll: with an acknowledged sequence, messages up to it are dropped and the rest are
    /// returned and kept until acknowledged; without one the queue is drained.
    /// </summary>
    internal List<string> TakeForPoll(long? ackSeq, out long lastSeq)
    {
        lock (_gate)
        {
            lastSeq = _seq;
            if (ackSeq is not { } ack) return DrainLocked();
            _queue.RemoveAll(q => q.Seq <= ack);
            return _queue.Select(q => q.Message).ToList();
        }
    }

    private List<string> DrainLocked()
    {
        var list = _queue.Select(q => q.Message).ToList();
        _queue.Clear();
        return list;
    }

    internal void Close()
    {
        lock (_gate)
        {
            IsClosed = true;
            _queue.Clear();
        }
    }
}
