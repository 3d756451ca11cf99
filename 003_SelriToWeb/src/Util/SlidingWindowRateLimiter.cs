namespace SelriTo.Web.Util;

/// <summary>
/// A per-key sliding-window counter, kept in memory.
///
/// Used for the public click-tracking endpoint. A tracking identifier is
/// not a secret at all: the shortened link in an email names it. So every request, including a
/// flood of guessed or invalid identifiers, lands here, and the key space must stay bounded no
/// matter what garbage arrives.
/// </summary>
public sealed class SlidingWindowRateLimiter
{
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Ordinal comparison, so keys that differ only in case are counted separately.
    /// </summary>
    private readonly Dictionary<string, List<DateTime>> _hits = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public SlidingWindowRateLimiter(int maxHits, TimeSpan window, int maxKeys, Func<DateTime>? utcNow = null)
    {
        if (maxHits <= 0) throw new ArgumentOutOfRangeException(nameof(maxHits));
        if (window <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(window));
        if (maxKeys <= 0) throw new ArgumentOutOfRangeException(nameof(maxKeys));

        MaxHits = maxHits;
        Window = window;
        MaxKeys = maxKeys;
        // The clock can be injected so tests can move time forward without waiting.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public int MaxHits { get; }
    public TimeSpan Window { get; }
    public int MaxKeys { get; }

    /// <summary>Number of keys currently tracked. Exposed so the tests can prove the table is bounded.</summary>
    public int KeyCount
    {
        get { lock (_lock) { return _hits.Count; } }
    }

    /// <summary>
    /// Records one hit against <paramref name="key"/> and reports whether it's over the limit.
    /// A request over the cap is not recorded — the answer for it is "no" either way, and the
    /// stored list stays bounded.
    /// </summary>
    public bool IsLimited(string key)
    {
        lock (_lock)
        {
            var now = _utcNow();
            var cutoff = now - Window;
            // A key that is new and blocked in this call is still inserted, though with an empty
            // list. PruneOverflow, which runs only on recorded hits, can remove it later.
            if (!_hits.TryGetValue(key, out var hits))
            {
                hits = [];
                _hits[key] = hits;
            }

            // Hits are added in time order when the clock moves forward, so only hits newer than
            // now minus Window are kept.
            hits.RemoveAll(t => t < cutoff);
            if (hits.Count >= MaxHits) return true;

            hits.Add(now);
            PruneOverflow(cutoff);
            return false;
        }
    }

    /// <summary>
    /// Stops a flood of distinct keys growing the table without bound: these are attacker-chosen
    /// strings that would never be reused.
    ///
    /// Two tiers. A key whose hits have all aged out of the window has served its purpose, so it
    /// can simply go. If the table is *still* over the cap — every key genuinely active inside
    /// this window — the least recently hit keys are evicted to get back under it.
    ///
    /// Called only while the lock is held, and only from the request that just recorded a hit.
    /// </summary>
    private void PruneOverflow(DateTime cutoff)
    {
        if (_hits.Count <= MaxKeys) return;

        List<string>? expired = null;
        foreach (var (key, hits) in _hits)
        {
            // The last item is the newest hit. An empty list, or one whose newest hit is older
            // than the cutoff, marks the key as expired.
            if (hits.Count > 0 && hits[^1] >= cutoff) continue;
            (expired ??= []).Add(key);
        }
        if (expired is not null)
            foreach (var key in expired)
                _hits.Remove(key);

        // Expired keys alone brought the table back within the cap, so no active key needs to go.
        if (_hits.Count <= MaxKeys) return;

        // Evict down to 90% of the cap rather than exactly to it, so a table sitting at the limit
        // folds in a batch of dead keys once instead of taking this path on every new one.
        var target = MaxKeys - EvictionBatch(MaxKeys);
        // Keys are ordered by their newest hit, oldest first. For example, with MaxKeys 1000 and
        // 1001 keys, the target is 900 and the 101 staled keys are evicted.
        var evict = _hits.OrderBy(kv => kv.Value.Count == 0 ? DateTime.MinValue : kv.Value[^1])
            .Take(_hits.Count - target)
            .Select(kv => kv.Key)
            .ToList();
        foreach (var key in evict)
            _hits.Remove(key);
    }

    /// <summary>How many keys one emergency prune folds out below the cap once the table reaches it.</summary>
    public static int EvictionBatch(int maxKeys) => maxKeys / 10;
}
