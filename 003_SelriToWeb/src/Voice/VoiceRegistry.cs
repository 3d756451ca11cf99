using System.Collections.Concurrent;

namespace SelriTo.Web.Voice;

/// <summary>
/// The agents whose browser softphone is switched on. A softphone re-registers whenever it fetches
/// a token; one not heard from within <see cref="Ttl"/> no longer rings.
/// </summary>
public sealed class VoiceRegistry
{
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(65);
    private readonly ConcurrentDictionary<string, DateTime> _seen = new(StringComparer.OrdinalIgnoreCase);

    public void Register(string agent, DateTime nowUtc) => _seen[agent] = nowUtc;

    public void Remove(string agent) => _seen.TryRemove(agent, out _);

    /// <summary>The agents to ring now.</summary>
    public IReadOnlyList<string> Active(DateTime nowUtc)
    {
        foreach (var (agent, seen) in _seen)
            if (nowUtc - seen > Ttl) _seen.TryRemove(agent, out _);
        return _seen.Keys.OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
