using System.Text.RegularExpressions;

namespace SelriTo.Web.Integrations.Shopify;

/// <summary>
/// Pure parsing helpers — no IO, no framework dependencies.
/// </summary>
public static partial class ShopifyRules
{
    /// <summary>
    /// Accepts a bare store name, a myshopify.com host or a full URL with or
    /// without scheme. Returns null when it isn't a plausible myshopify.com shop.
    /// </summary>
    public static string? NormalizeShopDomain(string? input)
    {
        var s = (input ?? "").Trim().ToLowerInvariant();
        if (s.StartsWith("https://", StringComparison.Ordinal)) s = s["https://".Length..];
        else if (s.StartsWith("http://", StringComparison.Ordinal)) s = s["http://".Length..];

        // Full admin URL: https://store.myshopify.com/admin/... — keep the host only.
        var slash = s.IndexOf('/');
        // This also drops any query or path, for example "store.myshopify.com/admin/orders"
        // becomes "store.myshopify.com".
        if (slash >= 0) s = s[..slash];

        // Stripping the suffix first lets "store" and "store.myshopify.com" both end up as
        // "store.myshopify.com".
        if (s.EndsWith(MyShopifySuffix, StringComparison.Ordinal))
        {
            s = s[..^MyShopifySuffix.Length];
        }

        // Strictly the store name — no dots — so we never invent a myshopify
        // host out of an arbitrary domain.
        return ShopName().IsMatch(s) ? s + MyShopifySuffix : null;
    }

    private const string MyShopifySuffix = ".myshopify.com";

    /// <summary>
    /// The name must start with a letter or digit, then up to 59 letters, digits or hyphens, for at
    /// most 60 characters. Dots are excluded, so "shop.example.com" is rejected.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9\\-]{0,59}$")]
    private static partial Regex ShopName();

    /// <summary>
    /// Phone normalisation: keep a leading +, strip every separator. 7–15 digits.
    /// </summary>
    public static string? NormalizePhone(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var trimmed = input.Trim();
        // Only ASCII digits count; spaces, dashes, brackets and letters are dropped. "+44 (20)
        // 7946-0000" becomes "+442079460000".
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length is < 7 or > 15) return null;
        // A "+" is kept only when it is the first character after trimming.
        return (trimmed.StartsWith('+') ? "+" : "") + digits;
    }

    /// <summary>First match wins per id (list then extras), newest first.</summary>
    public static IReadOnlyList<ShopifyOrder> Merge(
        IEnumerable<ShopifyOrder> list,
        IEnumerable<ShopifyOrder> extras,
        int max) =>
        list.Concat(extras)
            .GroupBy(o => o.Id)
            .Select(g => g.First())
            .OrderByDescending(o => o.CreatedAt)
            .Take(max)
            .ToList();

    public const int MaxOrders = 5;
    public const int MaxItemsShown = 5;
    public const int MaxCustomers = 3;

    /// <summary>
    /// Extra is the count hidden beyond the first five, so 8 items gives 5 shown and Extra 3, and 2
    /// items gives Extra 0.
    /// </summary>
    public static (IReadOnlyList<ShopifyOrderItem> Shown, int Extra) Summarise(
        IReadOnlyList<ShopifyOrderItem> items) =>
        (items.Take(MaxItemsShown).ToList(), Math.Max(0, items.Count - MaxItemsShown));
}
