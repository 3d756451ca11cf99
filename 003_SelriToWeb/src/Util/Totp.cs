using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Web.Util;

/// <summary>
/// RFC 6238 time-based one-time passwords, verified here rather than through a
/// package so that the enrolment secret and every attempt stay on our own servers.
/// The arithmetic is small enough to state outright.
///
/// HMAC-SHA1, six digits, a 30 second step and a one step skew window: the Google
/// Authenticator / Aegis / 1Password generic profile, so any standard authenticator
/// app will enrol without configuration.
/// </summary>
public static class Totp
{
    public const int DefaultDigits = 6;
    public const int DefaultStepSeconds = 30;
    public const int DefaultWindowSteps = 1;

    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>20 bytes, the SHA-1 output size authenticator apps expect.</summary>
    public static string GenerateSecret(int bytes = 20)
    {
        // The 16-byte floor rejects short secrets before they are encoded; 20 bytes encodes to
        // exactly 32 base32 characters.
        if (bytes < 16) throw new ArgumentOutOfRangeException(nameof(bytes), "Use at least 16 bytes of entropy.");
        return Base32Encode(RandomNumberGenerator.GetBytes(bytes));
    }

    public static string ComputeCode(string base32Secret, long unixSeconds, int digits = DefaultDigits, int stepSeconds = DefaultStepSeconds)
    {
        if (stepSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(stepSeconds));
        if (digits is < 6 or > 8) throw new ArgumentOutOfRangeException(nameof(digits), "TOTP codes are 6-8 digits.");

        // The counter is the floored step number: 59 seconds with a 30 second step gives counter
        // 1.
        var counter = Math.DivRem(unixSeconds, stepSeconds, out _);
        if (unixSeconds < 0) throw new ArgumentOutOfRangeException(nameof(unixSeconds));

        return ComputeHotp(Base32Decode(base32Secret), counter, digits);
    }

    /// <summary>
    /// Accepts the previous, current and next step by default, so a code that was
    /// read as the 30 second boundary rolled over while the request was in flight
    /// still works, and so does one from a slightly fast phone clock.
    /// </summary>
    public static bool Verify(
        string base32Secret,
        string code,
        long unixSeconds,
        int digits = DefaultDigits,
        int stepSeconds = DefaultStepSeconds,
        int windowSteps = DefaultWindowSteps)
    {
        if (string.IsNullOrWhiteSpace(base32Secret) || string.IsNullOrWhiteSpace(code)) return false;
        if (windowSteps < 0) throw new ArgumentOutOfRangeException(nameof(windowSteps));

        var candidate = Normalize(code);
        // Normalize drops spaces and other separators first, so "123 456" is accepted as "123456".
        // The length check then needs exactly `digits` digits.
        if (candidate.Length != digits || !candidate.All(char.IsAsciiDigit)) return false;

        byte[] key;
        try { key = Base32Decode(base32Secret); }
        catch (FormatException) { return false; }
        // A secret made only of separators decodes to no bytes and is refused rather than used as
        // an empty HMAC key.
        if (key.Length == 0) return false;

        var counter = unixSeconds / stepSeconds;
        var match = false;

        // Evaluate every step in the window rather than returning at the first hit, so
        // the number of iterations does not depend on which slot matched.
        for (var offset = -windowSteps; offset <= windowSteps; offset++)
        {
            var step = counter + offset;
            // Steps before the epoch are skipped instead of hashing a negative counter.
            if (step < 0) continue;

            var expected = ComputeHotp(key, step, digits);
            // Both strings are always `digits` ASCII characters long, so the comparison is over
            // equal-length buffers.
            match |= CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(candidate));
        }

        return match;
    }

    public static string BuildOtpAuthUri(string issuer, string account, string base32Secret, int digits = DefaultDigits, int stepSeconds = DefaultStepSeconds)
    {
        // Colon separated label, as in Key Uri Format. The escaping is applied once, to
        // the parts; joining them before escaping would also encode the separating colon.
        var label = Uri.EscapeDataString(issuer ?? string.Empty);
        // The escaped issuer is reused as the issuer query parameter, so the label prefix and the
        // parameter always agree.
        var account2 = Uri.EscapeDataString(account ?? string.Empty);
        return $"otpauth://totp/{label}:{account2}?secret={base32Secret}&issuer={label}&algorithm=SHA1&digits={digits}&period={stepSeconds}";
    }

    private static string Normalize(string code)
        => new(code.Where(char.IsAsciiDigit).ToArray());

    private static string ComputeHotp(byte[] key, long counter, int digits)
    {
        Span<byte> message = stackalloc byte[8];
        // RFC 4226 hashes the counter as an 8-byte big-endian value, so little-endian hosts
        // reverse the bytes.
        if (BitConverter.IsLittleEndian)
        {
            var bytes = BitConverter.GetBytes(counter);
            Array.Reverse(bytes);
            bytes.CopyTo(message);
        }
        else
        {
            BitConverter.GetBytes(counter).CopyTo(message);
        }

        using var hmac = new HMACSHA1(key);
        var hash = hmac.ComputeHash(message.ToArray());

        // Dynamic truncation, RFC 4226 section 5.3.
        var offset = hash[^1] & 0x0F;
        // Masking the top bit keeps the 31-bit result non-negative. The offset is at most 15, so
        // offset + 3 stays within the 20-byte SHA-1 hash.
        var binary =
            ((hash[offset] & 0x7F) << 24) |
            ((hash[offset + 1] & 0xFF) << 16) |
            ((hash[offset + 2] & 0xFF) << 8) |
            (hash[offset + 3] & 0xFF);

        // For 6 digits the modulus is 1,000,000, and PadLeft restores leading zeros: 42 becomes
        // "000042".
        var modulus = (int)Math.Pow(10, digits);
        return (binary % modulus).ToString().PadLeft(digits, '0');
    }

    public static string Base32Encode(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0) return string.Empty;

        // Output carries no "=" padding; the capacity is just the padded length as an upper bound.
        var builder = new StringBuilder((data.Length + 4) / 5 * 8);
        var buffer = 0;
        var bits = 0;

        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;

            while (bits >= 5)
            {
                builder.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        // Leftover bits are shifted up and zero-filled into one final character. For 20 bytes (160
        // bits) nothing is left over.
        if (bits > 0) builder.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        return builder.ToString();
    }

    public static byte[] Base32Decode(string base32)
    {
        if (string.IsNullOrWhiteSpace(base32)) return [];

        var output = new List<byte>(base32.Length * 5 / 8);
        var buffer = 0;
        var bits = 0;

        foreach (var raw in base32)
        {
            // Spaces, hyphens, underscores and padding are ignored, so grouped secrets as shown to
            // users still decode.
            if (raw is ' ' or '-' or '_' or '=') continue;

            var c = char.ToUpperInvariant(raw);
            var value = Base32Alphabet.IndexOf(c);
            if (value < 0) throw new FormatException($"'{raw}' is not a valid base32 character.");

            buffer = (buffer << 5) | value;
            bits += 5;

            // Older bits shift out of the int, but only the lowest `bits` are ever read. Fewer
            // than 8 trailing bits are dropped as padding.
            if (bits >= 8)
            {
                output.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }

        return [.. output];
    }
}
