using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Web.Channels;

/// <summary>
/// Signed, expiring tokens for the survey rating page's link.
///
/// A token carries a survey's id, a nonce and an expiry, signed with the installation key; nothing
/// else in the link is trusted. The survey is looked up from the signed id, never from the link's
/// path, so an edited path changes nothing. The expiry is signed too, so it cannot be lengthened
/// by editing.
/// </summary>
public static class SurveyTokens
{
    /// <param name="nonce">
    /// Unguessable and free of the token's '.' separator.
    /// </param>
    public static string Sign(byte[] installKey, int surveyId, string nonce, DateTime expiresUtc)
    {
        // The body is "id.nonce.expiry" with the expiry in Unix seconds. SpecifyKind relabels a
        // Local or Unspecified value rather than converting it, so callers must pass UTC.
        var body = $"{surveyId.ToString(System.Globalization.CultureInfo.InvariantCulture)}.{nonce}." +
            new DateTimeOffset(DateTime.SpecifyKind(expiresUtc, DateTimeKind.Utc)).ToUnixTimeSeconds();
        // A nonce containing '.' would give more than four parts, and Read would then reject the
        // token.
        return body + "." + Mac(installKey, body);
    }

    /// <summary>The survey a valid, unexpired token names and the nonce it was signed with, or
    /// null.</summary>
    public static (int SurveyId, string Nonce)? Read(byte[] installKey, string? token, DateTime nowUtc)
    {
        // Oversized input is rejected before any splitting or hashing.
        if (string.IsNullOrEmpty(token) || token.Length > 200)
        {
            return null;
        }

        var parts = token.Split('.');
        if (parts.Length != 4)
        {
            return null;
        }

        // The MAC is checked before any field is parsed, so no unsigned value is ever interpreted.
        var expected = Mac(installKey, $"{parts[0]}.{parts[1]}.{parts[2]}");
        // FixedTimeEquals takes the same time wherever the bytes differ, and it returns false when
        // the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(parts[3])))
        {
            return null;
        }

        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var surveyId) ||
            surveyId <= 0)
        {
            return null;
        }

        // The clamp keeps a large signed expiry within what FromUnixTimeSeconds accepts, so it
        // cannot throw. An expiry equal to nowUtc counts as expired.
        if (!long.TryParse(parts[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var exp) ||
            DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(exp, 0L, 253402300799L)).UtcDateTime <= nowUtc)
        {
            return null;
        }

        return (surveyId, parts[1]);
    }

    /// <summary>Fresh per link: 16 random bytes as lowercase hex.</summary>
    public static string NewNonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Changing the purpose label, or its "v1", invalidates every token already issued.
    /// </summary>
    private static string Mac(byte[] installKey, string body)
    {
        // A key derived from the installation key for this purpose only.
        var derived = HMACSHA256.HashData(installKey,
            Encoding.ASCII.GetBytes("selrito-channel-survey-v1"));
        var mac = HMACSHA256.HashData(derived, Encoding.UTF8.GetBytes(body));
        // Base64url without padding turns the 32-byte MAC into 43 characters with no '.', so the
        // token always splits into exactly four parts.
        return Convert.ToBase64String(mac).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
