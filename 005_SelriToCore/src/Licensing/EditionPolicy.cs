namespace SelriTo.Core.Licensing;

/// <summary>Rules about a licence's edition name.</summary>
public static class EditionPolicy
{
    /// <summary>True when the edition is a paid one (anything above the free Community edition).</summary>
    public static bool IsPaidEdition(string? edition) => edition?.Trim().ToLowerInvariant() switch
    {
        "freelancer" or "premium" or "enterprise" => true,
        _ => false,
    };
}
