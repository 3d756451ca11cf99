using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Util;

/// <summary>
/// Visitor identity for the website widget. A host page can identify a
/// visiting customer so a returning customer is recognised, rather than every
/// visitor being a fresh anonymous one.
///
/// Two levels:
///   Unverified — the host page passes an id and profile in its embed snippet.
///                Easy to adopt, but the browser can pass any id, so it proves
///                nothing about who the visitor is.
///   Verified   — the id comes with an HMAC the host page computed
///                server-side over the id with a secret shared with this
///                installation. The secret never needs to reach the browser,
///                so the visitor cannot forge it.
///
/// This proves "signed by whoever holds the shared secret" — enough to stop id
/// spoofing, not a full authentication scheme.
/// </summary>
public static class WidgetIdentity
{
    /// <summary>Shared HMAC secret, protected at rest like the other channel secrets.</summary>
    public const string SecretSetting = "Widget.IdentitySecret";

    /// <summary>Operator flag requiring identity; it only takes effect when a secret is configured.</summary>
    public const string RequiredSetting = "Widget.IdentityRequired";

    /// <summary>
    /// Contact identity kind for a relationship established through the signed
    /// web widget. Using a website-owned kind avoids colliding with identities
    /// from other channels.
    /// </summary>
    public const string ContactIdentityKind = "web";

    /// <summary>Marker inside the stored JSON identifying the claim.</summary>
    public const string Marker = "zchatIdentity";

    /// <summary>
    /// Limits applied through Clean: a value over a limit is dropped entirely, not truncated.
    /// </summary>
    public const int MaxIdentifierLength = 150;
    public const int MaxAttributes = 50;
    public const int MaxAttributeValueLength = 500;

    /// <summary>
    /// Only these two status strings are ever produced; Parse maps anything else to unverified.
    /// </summary>
    public const string Verified = "verified";
    public const string Unverified = "unverified";

    /// <summary>HMAC-SHA256 of the identifier under the shared secret, lower-case hex — what the host page signs server-side.</summary>
    public static string ComputeHash(string secret, string identifier)
        => Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(secret),
                System.Text.Encoding.UTF8.GetBytes(identifier)))
            .ToLowerInvariant();

    /// <summary>
    /// True when the presented hash matches the secret over this identifier. Case
    /// and surrounding whitespace on the supplied hash are ignored. Constant-time
    /// compare so a guesser cannot recover the hash a byte at a time from response
    /// timing, and a bad hash confers no identity claim.
    /// </summary>
    public static bool Verify(string secret, string identifier, string presentedHash)
    {
        // A missing secret, id or hash never verifies, so an unconfigured installation cannot
        // accept any hash.
        if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(identifier) || string.IsNullOrEmpty(presentedHash)) return false;
        // Both sides are lower-case hex before comparing, so an upper-case hash from the host
        // still matches.
        var expected = System.Text.Encoding.ASCII.GetBytes(ComputeHash(secret, identifier));
        var given = System.Text.Encoding.ASCII.GetBytes(presentedHash.Trim().ToLowerInvariant());
        // FixedTimeEquals returns false on a length mismatch, so a truncated hash fails rather
        // than matching a prefix.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, given);
    }

    /// <summary>A fresh secret an admin copies from Settings into the host backend that signs.</summary>
    public static string NewSecret()
        => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Turns what the browser sent into a normalised claim. Verified only when the
    /// hash checks out against the configured secret; without a configured secret a
    /// correct-looking hash proves nothing, so the claim stays unverified.
    /// Unparsable attribute JSON degrades to none (never fails the chat).
    /// </summary>
    public static Claim Evaluate(string? identifier, string? hash, string? name, string? email, string? phone,
                                 string? attributesJson, string? secret, bool required)
    {
        // Cleaning happens before the empty check, so input that is only whitespace or control
        // characters counts as absent.
        identifier = Clean(identifier, MaxIdentifierLength);
        var attributes = ParseAttributes(attributesJson);
        // Caps: name 100, email 254, phone 40 chars; an over-length value is dropped, not
        // shortened.
        name = Clean(name, 100);
        email = Clean(email, 254);
        phone = Clean(phone, 40);

        // Nothing usable carried: no claim. An id with no profile is still a real claim.
        if (identifier == null && name == null && email == null && phone == null && attributes.Count == 0) return null;

        // Verification is attempted only when an id survived cleaning; the hash is checked against
        // the cleaned, trimmed id.
        var verified = identifier != null && Verify(secret ?? string.Empty, identifier, hash ?? string.Empty);
        // Required is ignored without a secret, since nothing could be verified anyway.
        var enforced = required && !string.IsNullOrEmpty(secret);

        return new Claim(
            Status: verified ? Verified : Unverified,
            Enforced: enforced,
            Identifier: identifier,
            Name: name,
            Email: email,
            Phone: phone,
            Attributes: attributes);
    }

    /// <summary>
    /// Resolves the configured secret (protected at rest like the other channel
    /// secrets) and the required flag, then evaluates the claim.
    /// </summary>
    public static async Task<Claim> EvaluateAsync(IServiceProvider services, string? identifier, string? hash,
        string? name = null, string? email = null, string? phone = null, string? attributesJson = null, CancellationToken ct = default)
    {
        // A quick exit for fully absent input that skips the settings lookup; whitespace values
        // still go through Evaluate, which may return null.
        if (identifier == null && name == null && email == null && phone == null && attributesJson == null) return null;
        string secret = null;
        var required = false;
        try
        {
            var settings = services.GetService<SelriTo.Core.Interfaces.ISettingsRepository>();
            var protector = services.GetService<Channels.ChannelSecretProtector>();
            if (settings != null && protector != null)
            {
                // The secret is unprotected before use; if it is unset or fails, the catch leaves
                // it null and the claim stays unverified.
                secret = protector.Unprotect(await settings.LoadSettingAsync(SecretSetting, ct));
                // Only the string "true", with case ignored, turns enforcement on.
                required = string.Equals(await settings.LoadSettingAsync(RequiredSetting, ct), "true", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A settings hiccup must never throw the chat away: with no (or unready)
            // secret the claim simply stays unverified, which is the safe side.
        }
        // Evaluate still runs when settings were unavailable, so the profile is kept even without
        // verification.
        return Evaluate(identifier, hash, name, email, phone, attributesJson, secret, required);
    }

    /// <summary>
    /// Attributes are limited to a bounded set of simple scalar values. Nested
    /// objects, invalid keys, long values and values with control characters are
    /// dropped rather than rejected; malformed JSON yields no attributes.
    /// </summary>
    public static Dictionary<string, string> ParseAttributes(string? json)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Input over 20,000 chars is not parsed at all, which bounds parse cost for a hostile
        // payload.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 20_000) return result;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                // Stops at 50 kept attributes; properties past the cap are ignored, not errors.
                if (result.Count >= MaxAttributes) break;
                // Keys must be 1..50 chars of letters, digits, underscore or hyphen; others are
                // skipped silently.
                if (!AttributeKey.IsMatch(property.Name)) continue;
                // Numbers keep their raw JSON text, so 1.50 stays "1.50"; arrays, objects and null
                // give null and are dropped by Clean.
                string raw = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Number => property.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => null
                };
                // A duplicate key overwrites, so the last occurrence in the JSON wins.
                var value = Clean(raw, MaxAttributeValueLength);
                if (value != null)
                    result[property.Name] = value;
            }
        }
        catch (JsonException) { result.Clear(); }
        return result;
    }

    /// <summary>
    /// Stores a claim as JSON carrying the marker, so <see cref="Parse"/> can tell
    /// it apart from other stored data.
    /// </summary>
    public static string Serialize(Claim claim)
        => JsonSerializer.Serialize(new Dictionary<string, object>
        {
            [Marker] = 1,
            ["status"] = claim.Status,
            ["enforced"] = claim.Enforced,
            ["identifier"] = claim.Identifier,
            ["name"] = claim.Name,
            ["email"] = claim.Email,
            ["phone"] = claim.Phone,
            ["attributes"] = claim.Attributes
        });

    /// <summary>
    /// Reads a stored claim; returns null when the marker is absent or the JSON is
    /// unusable, so other stored data is never misread as a claim.
    /// </summary>
    public static Claim Parse(string stored)
    {
        // Cheap substring check before parsing; the real marker test is the property lookup below.
        if (string.IsNullOrWhiteSpace(stored) || !stored.Contains(Marker, StringComparison.Ordinal)) return null;
        try
        {
            using var doc = JsonDocument.Parse(stored);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(Marker, out _)) return null;

            // Non-string fields, including JSON null, read back as null.
            string S(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only string attribute values are restored, which matches the string-only output of
            // ParseAttributes.
            if (root.TryGetProperty("attributes", out var a) && a.ValueKind == JsonValueKind.Object)
                foreach (var p in a.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) attributes[p.Name] = p.Value.GetString();

            // Any unexpected stored status reads as unverified, never verified.
            var status = S("status") == Verified ? Verified : Unverified;
            var enforced = root.TryGetProperty("enforced", out var e) && e.ValueKind == JsonValueKind.True;
            return new Claim(status, enforced, S("identifier"), S("name"), S("email"), S("phone"), attributes);
        }
        catch (JsonException) { return null; }
    }

    private static string Clean(string value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // Any control character, such as a newline, rejects the whole value instead of stripping
        // it.
        if (trimmed.Any(char.IsControl) || trimmed.Length > max) return null;
        return trimmed;
    }

    private static readonly Regex AttributeKey = new(
        "^[A-Za-z0-9_-]{1,50}$",
        RegexOptions.CultureInvariant);

    public sealed record Claim(string Status, bool Enforced, string Identifier, string Name, string Email,
                               string Phone, Dictionary<string, string> Attributes)
    {
        public bool IsVerified => Status == Verified;
    }
}
