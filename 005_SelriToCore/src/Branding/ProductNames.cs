namespace SelriTo.Core.Branding;

/// <summary>
/// The product's current and former name. During the rename's compatibility window every
/// name that carries the product (headers, mostly) is sent and read under both spellings.
/// </summary>
public static class ProductNames
{
    public const string Current = "SelriTo";
    public const string Legacy = "ZChat";

    /// <summary>
    /// <paramref name="currentName"/> first, then its legacy spelling:
    /// "X-SelriTo-Signature" gives "X-SelriTo-Signature" and "X-ZChat-Signature". A name without
    /// the product in it is returned alone.
    /// </summary>
    public static IEnumerable<string> Both(string currentName)
    {
        yield return currentName;
        if (currentName.Contains(Current, StringComparison.Ordinal))
            yield return currentName.Replace(Current, Legacy, StringComparison.Ordinal);
    }
}
