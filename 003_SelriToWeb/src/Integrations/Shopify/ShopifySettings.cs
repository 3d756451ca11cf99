using System.Text.Json;
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.Integrations.Shopify;

public sealed class ShopifySettings
{
    /// <summary>
    /// Web defaults make property names camelCase and case-insensitive, so stored JSON uses
    /// "enabled" and "shopDomain".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>general_settings key holding this JSON.</summary>
    public const string SettingName = "Shopify.Config";

    /// <summary>general_settings key holding the protected access token.</summary>
    public const string AccessTokenSetting = "Shopify.AccessToken";

    public bool Enabled { get; set; }
    public string? ShopDomain { get; set; }

    public static ShopifySettings Parse(string? raw)
    {
        // A null, empty or whitespace blob gives disabled settings with no domain.
        if (string.IsNullOrWhiteSpace(raw)) return new();
        try
        {
            // A JSON literal null deserializes to null, so it also falls back to defaults.
            return JsonSerializer.Deserialize<ShopifySettings>(raw, Json) ?? new();
        }
        catch (JsonException)
        {
            // A malformed settings blob falls back to defaults.
            return new();
        }
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Loads settings + the unprotected access token.
    /// </summary>
    public static async Task<Loaded> LoadAsync(
        ISettingsRepository settings,
        Channels.ChannelSecretProtector protector,
        CancellationToken ct)
    {
        var raw = await settings.LoadSettingAsync(SettingName, ct);
        var secret = await settings.LoadSettingAsync(AccessTokenSetting, ct);
        // The token is kept under its own key and stored protected, so it never appears in the
        // serialized settings JSON.
        return new Loaded(Parse(raw), protector.Unprotect(secret));
    }

    /// <summary>
    /// The domain is checked again here, so a stored value that no longer normalizes leaves the
    /// link incomplete.
    /// </summary>
    public sealed record Loaded(ShopifySettings Settings, string? AccessToken)
    {
        // Enabled, with a valid shop domain and an access token.
        public bool IsComplete =>
            Settings.Enabled
            && ShopifyRules.NormalizeShopDomain(Settings.ShopDomain) is not null
            && !string.IsNullOrEmpty(AccessToken);
    }
}
