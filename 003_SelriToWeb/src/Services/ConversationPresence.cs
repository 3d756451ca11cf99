namespace SelriTo.Web.Services;

/// <summary>
/// Who has which conversation open, per hub connection, and whether they are typing in it. One
/// user with several tabs on a thread shows once. Bounded, so a flood of opens cannot grow memory.
/// </summary>
public sealed class ConversationPresence
{
    public const int MaxViewersPerConversation = 50;
    public const int MaxConversations = 10_000;
    /// <summary>A typing flag not renewed for this long has lapsed.</summary>
    public static readonly TimeSpan TypingLifetime = TimeSpan.FromSeconds(8);

    private sealed class Viewer
    {
        public required string UserId;
        public required string Name;
        public required string Surface;
        public DateTime? TypingAt;
    }

    private readonly object _gate = new();
    private readonly Dictionary<int, Dictionary<string, Viewer>> _bySession = new();

    /// <summary>Records a connection viewing a thread; false when it cannot be recorded.</summary>
    public bool Join(int sessionId, string connectionId, string? userId, string? name, string surface)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrEmpty(connectionId)) return false;
        lock (_gate)
        {
            if (!_bySession.TryGetValue(sessionId, out var viewers))
            {
                if (_bySession.Count >= MaxConversations) return false;
                _bySession[sessionId] = viewers = new Dictionary<string, Viewer>(StringComparer.Ordinal);
            }
            if (!viewers.ContainsKey(connectionId) && viewers.Count >= MaxViewersPerConversation) return false;
            viewers[connectionId] = new Viewer
            {
                UserId = userId,
                Name = string.IsNullOrWhiteSpace(name) ? userId : name,
                Surface = string.IsNullOrWhiteSpace(surface) ? "conversations" : surface.Trim()[..Math.Min(40, surface.Trim().Length)],
            };
            return true;
        }
    }

    /// <summary>True when the connection was viewing the thread.</summary>
    public bool Leave(int sessionId, string connectionId)
    {
        lock (_gate)
        {
            if (!_bySession.TryGetValue(sessionId, out var viewers) || !viewers.Remove(connectionId)) return false;
            if (viewers.Count == 0) _bySession.Remove(sessionId);
            return true;
        }
    }

    /// <summary>True when the typing state of a viewing connection changed (a renewal counts).</summary>
    public bool SetTyping(int sessionId, string connectionId, bool typing, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (!_bySession.TryGetValue(sessionId, out var viewers) || !viewers.TryGetValue(connectionId, out var viewer))
                return false;
            if (!typing && viewer.TypingAt == null) return false;
            viewer.TypingAt = typing ? nowUtc : null;
            return true;
        }
    }

    /// <summary>Forgets a closed connection; returns the threads it was viewing.</summary>
    public IReadOnlyList<int> RemoveConnection(string connectionId)
    {
        var left = new List<int>();
        lock (_gate)
        {
            foreach (var (sessionId, viewers) in _bySession.ToList())
            {
                if (!viewers.Remove(connectionId)) continue;
                left.Add(sessionId);
                if (viewers.Count == 0) _bySession.Remove(sessionId);
            }
        }
        return left;
    }

    /// <summary>The thread's viewers, one per user: (user id, name, typing, surface).</summary>
    public IReadOnlyList<(string, string, bool, string)> Snapshot(int sessionId, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (!_bySession.TryGetValue(sessionId, out var viewers)) return [];
            return viewers.Values
                .GroupBy(v => v.UserId, StringComparer.OrdinalIgnoreCase)
                .Select(g => (g.Key, g.First().Name,
                    g.Any(v => v.TypingAt is { } at && nowUtc - at < TypingLifetime), g.First().Surface))
                .ToList();
        }
    }
}
