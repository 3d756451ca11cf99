using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;

namespace SelriTo.Web.Integrations.Shopify;

/// <summary>
/// What we keep in <c>app_settings["Shopify.Config"]</c> as JSON. The access token —
/// which is a real credential against a customer's store — lives under its own key and
/// is encrypted, so this blob never carries the token.
/// </summary>
public sealed class ShopifySettings
{
    public const string SettingName = "Shopify.Config";

    /// <summary>Encrypted (via <see cref="ChannelSecretProtector"/>, same as channel secrets).</summary>
    public const string AccessTokenSetting = "Shopify.AccessToken";

    /// <summary>
    /// Parse and Serialize share these web defaults (camelCase names, case-insensitive reading), so
    /// a saved blob round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Trust the check, not the checkbox — "Enabled" on its own reads as "on".</summary>
    public bool Enabled { get; set; }
    public string? ShopDomain { get; set; }

    public static ShopifySettings Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new();
        try
        {
            // A blob holding JSON null deserializes to null, which also falls back to defaults.
            return JsonSerializer.Deserialize<ShopifySettings>(raw, Json) ?? new();
        }
        catch (JsonException)
        {
            // A malformed blob reads as an unconfigured shop instead of throwing.
            return new();
        }
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    public sealed record Loaded(ShopifySettings Settings, string? AccessToken)
    {
        /// <summary>
        /// Every tool this integration can run needs both halves, so "set up" means
        /// exactly this.
        /// </summary>
        public bool IsComplete =>
            Settings.Enabled
            && ShopifyRules.NormalizeShopDomain(Settings.ShopDomain) is not null
            && !string.IsNullOrEmpty(AccessToken);
    }

    /// <summary>
    /// The one place a <c>Shopify.Config</c> blob + its token is read back.
    /// </summary>
    public static async Task<Loaded> LoadAsync(
        ISettingsRepository settings, ChannelSecretProtector protector, CancellationToken ct) =>
        new(
            Parse(await settings.LoadSettingAsync(SettingName, ct)),
            protector.Unprotect(await settings.LoadSettingAsync(AccessTokenSetting, ct)));
}

/// <summary>One line of an order — what is being sent, not what it cost.</summary>
public sealed record ShopifyOrderItem(string Title, int Quantity);

/// <summary>
/// One order, already shaped for a chat reply.
/// Deliberately no email and no shipping address: this flows back to
/// Function.AI and into the transcript, so it carries only what answering
/// "where is my order" and "what did I buy" needs.
/// </summary>
public sealed record ShopifyOrder(
    long Id, string Number, DateTimeOffset CreatedAt, string Total,
    string Currency, string FinancialStatus, string? FulfillmentStatus,
    IReadOnlyList<ShopifyOrderItem> Items, string? AdminUrl);

/// <summary>
/// One product row, already shaped for a chat reply. Only what answering "is X back in
/// stock" needs — no SKU, barcode, vendor or cost.
/// </summary>
public sealed record ShopifyProduct(
    string? Id, string Title, string? Price, string? Currency, string? ImageUrl, string Url);

public sealed record ShopifyLookup(IReadOnlyList<ShopifyOrder> Orders, string MatchedBy);

public static class ShopifyRules
{
    /// <summary>SelriTo stops at five orders. The rest stays in Shopify.</summary>
    public const int MaxOrders = 5;

    /// <summary>A big order would be unreadable in WhatsApp, and more tokens.</summary>
    public const int MaxItemsShown = 5;

    /// <summary>A phone number should meet no more than three people.</summary>
    public const int MaxCustomers = 3;

    private static readonly Regex ShopName = new("^[a-z0-9][a-z0-9\\-]{0,59}$", RegexOptions.Compiled);

    /// <summary>
    /// Accepts what someone actually pastes and returns the canonical
    /// "x.myshopify.com", or null. Strips a scheme, any path, and casing.
    /// </summary>
    public static string? NormalizeShopDomain(string? input)
    {
        var s = (input ?? "").Trim().ToLowerInvariant();
        if (s.StartsWith("https://", System.StringComparison.Ordinal)) s = s[8..];
        else if (s.StartsWith("http://", System.StringComparison.Ordinal)) s = s[7..];

        // The path has to go before the suffix test, or "x.myshopify.com/admin" would not end with
        // the suffix.
        var slash = s.IndexOf('/');
        if (slash >= 0) s = s[..slash];

        // The suffix is stripped so that a bare "my-shop" and a full "my-shop.myshopify.com" pass
        // the same check. The suffix is then added back exactly once.
        if (s.EndsWith(".myshopify.com", System.StringComparison.Ordinal))
            s = s[..^".myshopify.com".Length];

        return ShopName.IsMatch(s) ? s + ".myshopify.com" : null;
    }

    /// <summary>
    /// Keeps only the digits, with a leading '+' when one was given; null unless there
    /// are 7 to 15 digits.
    /// </summary>
    public static string? NormalizePhone(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Only ASCII 0-9 — char.IsDigit would also keep Arabic-Indic and fullwidth digits.
        var digits = new string(input.Trim().Where(char.IsAsciiDigit).ToArray());
        // The '+' is read from the input because the digit filter has already dropped it. Only a
        // leading '+' counts. For example, "+1 (555) 010-9999" gives "+15550109999", while
        // "555-0101" has 7 digits and passes, but 6 digits give null.
        return digits.Length is < 7 or > 15 ? null : (input.TrimStart().StartsWith('+') ? "+" : "") + digits;
    }

    /// <summary>
    /// Two lookups, one conversation — by email and by phone — so the same order can
    /// come back twice. Duplicates are removed, then the result is capped to the
    /// <paramref name="max"/> most recent. Deduping after the cap would be wrong: an
    /// order returned by both lookups must count once, not twice against the cap.
    /// </summary>
    public static IReadOnlyList<ShopifyOrder> Merge(
        IEnumerable<ShopifyOrder> a, IEnumerable<ShopifyOrder> b, int max) =>
        a.Concat(b)
         .GroupBy(o => o.Id)
         .Select(g => g.First())
         .OrderByDescending(o => o.CreatedAt)
         .Take(max)
         .ToList();

    /// <summary>The first few lines of an order, and how many were left out.</summary>
    public static (IReadOnlyList<ShopifyOrderItem> Shown, int Remaining) Summarise(
        IReadOnlyList<ShopifyOrderItem> items) =>
        (items.Take(MaxItemsShown).ToList(), System.Math.Max(0, items.Count - MaxItemsShown));
}
