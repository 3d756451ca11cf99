/*
 * Keeps join authorizations in a two-level concurrent map, from place name to user id to the time
 * access was granted, with case-insensitive keys at both levels. Authorize stamps the current UTC
 * time and prunes both before and after the write. IsAuthorized checks the time-to-live and
 * removes a stale entry it finds. Pruning first drops expired entries, then evicts the oldest
 * authorizations over the total cap, then whole places over the place cap.
 */
using System.Collections.Concurrent;

namespace SelriTo.Web.Hubs;

/// <summary>
/// Short-lived SignalR join authorizations, each scoped to one user and one place, and bounded
/// in both time and capacity.
/// </summary>
public sealed class SessionJoinAuthorizationStore
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(15);
    public const int DefaultMaxPlaces = 1_000;
    public const int DefaultMaxAuthorizations = 2_000;

    private sealed record Authorization(DateTime AuthorizedAt)
    {
        /// <summary>
        /// An entry stays valid while AuthorizedAt plus the store's ttl is at or after now.
        /// </summary>
        public DateTime ExpiresAt(TimeSpan ttl) => AuthorizedAt + ttl;
    }

    private readonly TimeSpan _ttl;
    private readonly int _maxPlaces;
    private readonly int _maxAuthorizations;
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Authorization>> _authorizations = new(StringComparer.OrdinalIgnoreCase);

    public SessionJoinAuthorizationStore() : this(DefaultTtl, DefaultMaxPlaces, DefaultMaxAuthorizations) { }

    public SessionJoinAuthorizationStore(TimeSpan ttl, int maxPlaces, int maxAuthorizations)
    {
        _ttl = ttl;
        // Caps are clamped to at least 1, so passing zero or a negative number still keeps one
        // entry.
        _maxPlaces = Math.Max(1, maxPlaces);
        _maxAuthorizations = Math.Max(1, maxAuthorizations);
    }

    public void Authorize(string placeName, string userId)
    {
        if (string.IsNullOrWhiteSpace(placeName) || string.IsNullOrWhiteSpace(userId))
            return;

        var now = DateTime.UtcNow;
        // Pruning before the insert clears expired and overflow entries first, so they do not
        // count toward the caps.
        Prune(now);
        var users = _authorizations.GetOrAdd(placeName, _ => new ConcurrentDictionary<string, Authorization>(StringComparer.OrdinalIgnoreCase));
        // Authorizing the same user again overwrites the timestamp, which restarts the
        // time-to-live.
        users[userId] = new Authorization(now);
        // The second prune enforces the caps with the new entry included; being the newest, it
        // sorts last for eviction.
        Prune(now);
    }

    public bool IsAuthorized(string placeName, string userId)
    {
        if (string.IsNullOrWhiteSpace(placeName) || string.IsNullOrWhiteSpace(userId))
            return false;

        var now = DateTime.UtcNow;
        if (!_authorizations.TryGetValue(placeName, out var users))
            return false;
        if (!users.TryGetValue(userId, out var authorization))
            return false;
        if (authorization.ExpiresAt(_ttl) >= now)
            return true;

        // An expired entry is removed when it is found, and its place goes too if it is left
        // empty.
        users.TryRemove(userId, out _);
        if (users.IsEmpty)
            _authorizations.TryRemove(placeName, out _);
        return false;
    }

    public void Revoke(string placeName, string userId)
    {
        if (!_authorizations.TryGetValue(placeName, out var users))
            return;

        users.TryRemove(userId, out _);
        if (users.IsEmpty)
            _authorizations.TryRemove(placeName, out _);
    }

    public int AuthorizationCount => _authorizations.Values.Sum(users => users.Count);
    public int PlaceCount => _authorizations.Count;

    private void Prune(DateTime now)
    {
        PruneExpired(now);
        PruneOverflow();
    }

    private void PruneExpired(DateTime now)
    {
        foreach (var place in _authorizations)
        {
            foreach (var user in place.Value)
            {
                if (user.Value.ExpiresAt(_ttl) < now)
                    place.Value.TryRemove(user.Key, out _);
            }
            if (place.Value.IsEmpty)
                _authorizations.TryRemove(place.Key, out _);
        }
    }

    private void PruneOverflow()
    {
        // With a cap of 2000 and 2003 entries, the 3 oldest by AuthorizedAt are revoked, across
        // all places.
        var authorizationOverflow = AuthorizationCount - _maxAuthorizations;
        if (authorizationOverflow > 0)
        {
            foreach (var item in _authorizations
                         .SelectMany(place => place.Value.Select(user => new { PlaceName = place.Key, UserId = user.Key, user.Value.AuthorizedAt }))
                         .OrderBy(item => item.AuthorizedAt)
                         .Take(authorizationOverflow))
            {
                Revoke(item.PlaceName, item.UserId);
            }
        }

        // This runs after authorization eviction, because revoking entries can empty a place and
        // lower this count.
        var placeOverflow = _authorizations.Count - _maxPlaces;
        if (placeOverflow <= 0)
            return;

        // Places are ranked by their earliest authorization. The place with the oldest one is
        // removed first, along with all of its users.
        foreach (var place in _authorizations
                     .Select(place => new { PlaceName = place.Key, OldestAuthorization = place.Value.Values.Min(auth => auth.AuthorizedAt) })
                     .OrderBy(place => place.OldestAuthorization)
                     .Take(placeOverflow)
                     .Select(place => place.PlaceName))
        {
            _authorizations.TryRemove(place, out _);
        }
    }
}
