namespace SelriTo.Core.Licensing;

/// <summary>
/// The editions, declared in ascending order: callers compare tiers by their numeric value
/// (a feature is included when the current tier is at least the feature's tier).
/// </summary>
public enum PlanTier
{
    /// <summary>No valid licence: the free Community edition.</summary>
    Free = 0,

    /// <summary>The smallest paid edition.</summary>
    Freelancer = 1,

    /// <summary>The paid edition that carries most paid features.</summary>
    Premium = 2,

    /// <summary>The top edition.</summary>
    Enterprise = 3,
}
