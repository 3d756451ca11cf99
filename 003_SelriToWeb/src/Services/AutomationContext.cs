namespace SelriTo.Web.Services;

/// <summary>
/// Tracks, along the logical async flow rather than the thread, how deeply
/// a rule run is nested inside other rule runs, which rules are in that
/// chain, and the actor to record for what they do.
/// </summary>
public static class AutomationContext
{
    private static readonly AsyncLocal<int> DepthLocal = new();
    private static readonly AsyncLocal<System.Collections.Immutable.ImmutableHashSet<int>?> ChainLocal = new();
    private static readonly AsyncLocal<string?> ActorLocal = new();

    public static int Depth => DepthLocal.Value;
    public static System.Collections.Immutable.ImmutableHashSet<int> Chain =>
        ChainLocal.Value ?? System.Collections.Immutable.ImmutableHashSet<int>.Empty;
    public static string? Actor => ActorLocal.Value;

    /// <summary>
    /// Dispose the result to leave; scopes must be left in reverse order of entry or an outer scope
    /// is restored out of turn.
    /// </summary>
    public static IDisposable Enter(Core.Domain.AutomationRule rule)
    {
        // The previous values are captured before any change so Dispose can restore them exactly,
        // including a null chain.
        var previous = (DepthLocal.Value, ChainLocal.Value, ActorLocal.Value);
        DepthLocal.Value = previous.Item1 + 1;
        // Immutable sets give each nested flow its own chain, so a branch adding a rule never
        // changes its caller's set.
        ChainLocal.Value = (previous.Item2 ?? System.Collections.Immutable.ImmutableHashSet<int>.Empty).Add(rule.RuleId);
        // Cut to 50 characters so the actor fits the columns it is stored in.
        ActorLocal.Value = Truncate("automation:" + rule.Name, 50);
        return new Restore(previous);
    }

    private static string Truncate(string v, int max) => v.Length <= max ? v : v[..max];

    /// <summary>
    /// Puts back the values that were in place before <see cref="Enter"/>.
    /// </summary>
    private sealed class Restore : IDisposable
    {
        private readonly (int Depth, System.Collections.Immutable.ImmutableHashSet<int>? Chain, string? Actor) _previous;
        public Restore((int, System.Collections.Immutable.ImmutableHashSet<int>?, string?) previous) => _previous = previous;

        public void Dispose()
        {
            DepthLocal.Value = _previous.Item1;
            ChainLocal.Value = _previous.Item2;
            ActorLocal.Value = _previous.Item3;
        }
    }
}
