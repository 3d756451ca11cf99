using System.Collections.Concurrent;

namespace SelriTo.Infrastructure.Data;

/// <summary>
/// Process-scoped, TTL-bounded cache for read-mostly settings. It keeps the steady-state read
/// path off the database. The TTL bounds how long a multi-instance deployment can serve a stale
/// value written by a sibling instance.
/// </summary>
public sealed class SettingsCache
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(5);

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Func<DateTime> _utcNow;
    private long _generation;

    public SettingsCache() : this(DefaultTtl) { }

    public SettingsCache(TimeSpan ttl, Func<DateTime>? utcNow = null)
    {
        // A zero TTL is accepted and makes every TryGet miss, since the age can never be below
        // zero.
        if (ttl < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ttl));
        Ttl = ttl;
        // Injectable clock so expiry can be driven without waiting on real time.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public TimeSpan Ttl { get; }

    public bool TryGet(string name, out string? value)
    {
        // TTL bounds cross-instance staleness, so a hit requires the entry be fresh, not just present.
        if (_entries.TryGetValue(name, out var entry) && _utcNow() - entry.LoadedAt < Ttl)
        {
            value = entry.Value;
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Captures the write generation before the caller's DB read so the read's result can be
    /// dropped if a write commits while the read is awaiting — otherwise a late read would
    /// overwrite the freshly stored value with its older snapshot.
    /// </summary>
    public long BeginRead() => Interlocked.Read(ref _generation);

    public void StoreRead(string name, string? value, long readToken)
    {
        // A write or Clear since BeginRead means this result may predate the stored value, so it
        // is dropped.
        if (Interlocked.Read(ref _generation) != readToken) return;
        // A null value is cached too, so a missing setting is also served from cache until the TTL
        // lapses.
        _entries[name] = new Entry(value, _utcNow());
    }

    public void StoreWrite(string name, string value)
    {
        // The generation bump invalidates every in-flight read, not just reads for this name.
        Interlocked.Increment(ref _generation);
        // Bump before storing: a read that began before this write must not overwrite it
        // afterwards.
        _entries[name] = new Entry(value, _utcNow());
    }

    public void Clear()
    {
        // Also invalidates in-flight reads so none repopulates the cache after a failed save.
        Interlocked.Increment(ref _generation);
        _entries.Clear();
    }

    private sealed record Entry(string? Value, DateTime LoadedAt);
}
