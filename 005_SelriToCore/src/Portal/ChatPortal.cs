using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace SelriTo.Core.Portal;

/// <summary>
/// The in-memory live chat: every place by name, with their users and connections. Nothing here
/// is stored; a restart starts empty.
/// </summary>
public sealed class ChatPortal
{
    private readonly ConcurrentDictionary<string, ChatPlace> _places = new(StringComparer.Ordinal);

    public ChatPortal(string name, ILogger? logger = null)
    {
        Name = name;
        Logger = logger;
    }

    public string Name { get; }
    public ILogger? Logger { get; }
    public DateTime StartTime { get; } = DateTime.UtcNow;

    public int ConnectionCount => _places.Values.Sum(p => p.ConnectionCount);

    public ChatPlace? GetPlace(string? name) =>
        string.IsNullOrEmpty(name) ? null : _places.GetValueOrDefault(name);

    /// <summary>The place of that name, made by <paramref name="factory"/> when there is none.</summary>
    public ChatPlace GetOrCreatePlace(string name, Func<ChatPlace> factory) =>
        _places.GetOrAdd(name, n =>
        {
            var place = factory();
            if (string.IsNullOrEmpty(place.PlaceName)) place.PlaceName = n;
            place.Portal = this;
            return place;
        });

    public bool RemovePlace(string name) => _places.TryRemove(name, out _);

    public ChatPlace[] GetAllPlaces() => _places.Values.ToArray();

    /// <summary>Ends a connection already detached from its place: nothing more is queued for it.</summary>
    public void CloseConnection(ChatConnection connection)
    {
        if (connection.Place.FindConnection(connection.ConnectionId) == connection)
            connection.Place.Manager.ClosePlaceConnection(connection, "BYSERVER");
        else
            connection.Close();
    }

    /// <summary>Runs each place's housekeeping and drops the places that have expired.</summary>
    public void Maintain()
    {
        var now = DateTime.UtcNow;
        foreach (var (name, place) in _places)
        {
            try
            {
                place.Maintain(now);
                if (place.IsExpired(now) && _places.TryRemove(new KeyValuePair<string, ChatPlace>(name, place)))
                    foreach (var c in place.GetAllConnections())
                        place.Manager.ClosePlaceConnection(c, "EXPIRED");
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "Maintenance of place {Place} failed", name);
            }
        }
    }
}
