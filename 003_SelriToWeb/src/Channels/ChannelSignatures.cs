using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Web.Channels;

/// <summary>
/// The providers' delivery signatures, each compared in fixed time. An unset secret never
/// verifies anything.
/// </summary>
public static class ChannelSignatures
{
    /// <summary>A shared secret against the presented value; false when either is missing.</summary>
    public static bool SecretEquals(string? expected, string? presented)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(presented)) return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(presented));
    }

    /// <summary>
    /// Twilio: base64 HMAC-SHA1 of the URL followed by every form key and value, sorted by key.
    /// Any of the candidate URLs (the public one, the one the request arrived on) may match.
    /// </summary>
    public static bool VerifyTwilio(string? authToken, IReadOnlyList<string> candidateUrls,
        IEnumerable<KeyValuePair<string, string>> form, string? signature)
    {
        if (string.IsNullOrEmpty(authToken) || string.IsNullOrEmpty(signature)) return false;
        var sorted = new StringBuilder();
        foreach (var (key, value) in form.OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal))
            sorted.Append(key).Append(value);
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(authToken));
        foreach (var url in candidateUrls)
        {
            var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(url + sorted)));
            if (SecretEquals(expected, signature.Trim())) return true;
        }
        return false;
    }

    /// <summary>LINE: base64 HMAC-SHA256 of the raw body under the channel secret.</summary>
    public static bool VerifyLine(string? channelSecret, byte[] body, string? signature)
    {
        if (string.IsNullOrEmpty(channelSecret) || string.IsNullOrEmpty(signature)) return false;
        var expected = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(channelSecret), body));
        return SecretEquals(expected, signature.Trim());
    }

    /// <summary>Meta: "sha256=" and the hex HMAC-SHA256 of the raw body under the app secret.</summary>
    public static bool VerifyMeta(string? appSecret, byte[] body, string? signature)
    {
        if (string.IsNullOrEmpty(appSecret) || string.IsNullOrEmpty(signature)) return false;
        var expected = "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(appSecret), body)).ToLowerInvariant();
        return SecretEquals(expected, signature.Trim().ToLowerInvariant());
    }
}
