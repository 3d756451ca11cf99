using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.Services;

/// <summary>
/// Rules are read often and edited rarely. Caching for a while is fine;
/// never reloading after an edit is not. So the cache is dropped when the
/// admin saves, and even without that a change shows within 30 seconds.
/// </summary>
public sealed class AutomationRuleCache
{
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    private readonly object _lock = new();
    private IReadOnlyList<AutomationRule>? _rules;
    private DateTime _at;

    public IReadOnlyList<AutomationRule>? Get()
    {
        // Returning null on expiry makes the caller reload and call Set again.
        lock (_lock)
            return _rules != null && DateTime.UtcNow - _at < Ttl ? _rules : null;
    }

    public void Set(IReadOnlyList<AutomationRule> rules)
    {
        lock (_lock)
        {
            _rules = rules;
            _at = DateTime.UtcNow;
        }
    }

    public void Invalidate()
    {
        // Clearing only the list is enough, since Get returns null whenever the list is null.
        lock (_lock) _rules = null;
    }
}
