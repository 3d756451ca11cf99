namespace SelriTo.Infrastructure.Data;

/// <summary>
/// Time-bounded snapshot with a generation guard: a load in progress never repopulates a cache that a write already invalidated.
/// Such a load still returns its value to its caller; only the shared snapshot is not kept.
/// </summary>
public sealed class SnapshotCache<T> where T : class
{
    private readonly object _gate = new();
    private readonly Func<DateTime> _utcNow;
    private T? _value;
    private DateTime _loadedAt;
    private long _generation;

    public SnapshotCache(TimeSpan ttl, Func<DateTime>? utcNow = null)
    {
        if (ttl < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ttl));
        Ttl = ttl;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public TimeSpan Ttl { get; }

    public async Task<T> GetAsync(Func<Task<T>> load)
    {
        long token;
        lock (_gate)
        {
            // Ttl of zero never hits, so every call loads.
            if (_value is not null && _utcNow() - _loadedAt < Ttl) return _value;
            token = _generation;
        }

        // Loads run outside the lock, so concurrent misses may each call load; none blocks
        // readers.
        T loaded = await load();
        lock (_gate)
        {
            // A write that ran during the load bumped the generation, so this result goes only to
            // its caller and the cache stays empty.
            if (_generation == token)
            {
                _value = loaded;
                _loadedAt = _utcNow();
            }
        }
        return loaded;
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            // Bumping the generation keeps any in-flight load from storing its value.
            _generation++;
            _value = null;
        }
    }
}
