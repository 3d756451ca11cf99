using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Web.Util;

// Conversations and unsubscribe links travel as short signed tokens instead of
// raw session ids.
//
//   w - a chat session opened by the widget
//   c - a chat session to be continued later
//   u - an unsubscribe link for an email recipient (carries no session at all)
//
// Revocation is by expiry, not by deletion: changing the signing key invalidates
// everything at once.
public static class WebConversationTokens
{
	public static readonly TimeSpan WidgetLifetime = TimeSpan.FromDays(7);
	public static readonly TimeSpan ContinueLifetime = TimeSpan.FromDays(30);
	public static readonly TimeSpan UnsubscribeLifetime = TimeSpan.FromDays(365);

	public const string Widget = "w";
	public const string Continue = "c";
	public const string Unsubscribe = "u";

	public static string ForSession(byte[] key, string kind, int sessionId, DateTime nowUtc)
	{
		// The lifetime follows the kind; an unknown kind gets the 365-day unsubscribe lifetime.
		return Sign(key, kind, sessionId.ToString(CultureInfo.InvariantCulture), nowUtc + LifetimeOf(kind));
	}

	public static string ForUnsubscribe(byte[] key, string emailNormalized, DateTime nowUtc)
	{
		// The address travels base64url-encoded, so a dot in it cannot be taken
		// for the separator between the token's fields.
		return Sign(key, Unsubscribe, B64(Encoding.UTF8.GetBytes(emailNormalized)), nowUtc + UnsubscribeLifetime);
	}

	// URL-safe base64 without padding; FromB64 restores the padding from the length.
	private static string B64(byte[] bytes)
	{
		return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}

	// Widget tokens are handed out to strangers, so anything malformed is refused
	// rather than thrown - a probe must not be able to take the page down with a
	// crafted cookie.
	public static int? ReadSession(byte[] key, string token, DateTime nowUtc, params string[] kinds)
	{
		var subject = Read(key, token, nowUtc, out var kind);
		// Unsubscribe tokens are never read as sessions, even if the caller lists u among the
		// kinds.
		if (subject is null || kind == Unsubscribe || !kinds.Contains(kind, StringComparer.Ordinal))
			return null;

		// NumberStyles.None refuses signs and spaces, and zero or negative ids are refused too.
		if (!int.TryParse(subject, NumberStyles.None, CultureInfo.InvariantCulture, out var sessionId) || sessionId <= 0)
			return null;

		return sessionId;
	}

	public static string ReadUnsubscribe(byte[] key, string token, DateTime nowUtc)
	{
		var subject = Read(key, token, nowUtc, out var kind);
		if (subject is null || kind != Unsubscribe)
			return null;

		// Only a correctly signed token reaches the decode, so this catches signed
		// garbage rather than crafted input.
		try
		{
			return Encoding.UTF8.GetString(FromB64(subject));
		}
		catch (FormatException)
		{
			return null;
		}
	}

	// --- plumbing --------------------------------------------------------------

	private static TimeSpan LifetimeOf(string kind)
	{
		return kind switch
		{
			Widget => WidgetLifetime,
			Continue => ContinueLifetime,
			_ => UnsubscribeLifetime
		};
	}

	private static string Sign(byte[] key, string kind, string subject, DateTime expiresUtc)
	{
		// The expiry is treated as UTC whatever its Kind, so a local DateTime would be read as
		// UTC.
		var expiresSeconds = new DateTimeOffset(DateTime.SpecifyKind(expiresUtc, DateTimeKind.Utc)).ToUnixTimeSeconds();
		// Token layout: kind.subject.expirySeconds.mac, so a subject holding a dot cannot be read
		// back.
		var body = $"{kind}.{subject}.{expiresSeconds}";
		return body + "." + Mac(key, body);
	}

	private static string Read(byte[] key, string token, DateTime nowUtc, out string kind)
	{
		kind = string.Empty;
		// Over-long input is refused before any splitting or hashing work.
		if (string.IsNullOrEmpty(token) || token.Length > 600)
			return null;

		var parts = token.Split('.');
		// Exactly four dot-separated parts; any extra dot makes the token invalid.
		if (parts.Length != 4)
			return null;

		var body = $"{parts[0]}.{parts[1]}.{parts[2]}";

		// Verify BEFORE looking at the contents, and compare in constant time: the
		// token names a session id, so a timing leak here would hand an attacker an
		// oracle for guessing them.
		var expected = Encoding.ASCII.GetBytes(Mac(key, body));
		var presented = Encoding.ASCII.GetBytes(parts[3]);
		if (!CryptographicOperations.FixedTimeEquals(expected, presented))
			return null;

		// The expiry is parsed only after the MAC matches, so it is signed data.
		if (!long.TryParse(parts[2], out var expiresSeconds))
			return null;

		// Clamping keeps FromUnixTimeSeconds in its range (year 1970 to 9999) so an out-of-range
		// value cannot throw.
		var expires = DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(expiresSeconds, 0, 253402300799L)).UtcDateTime;
		// A token is dead at its exact expiry second, not one second after.
		if (expires <= nowUtc)
			return null;

		kind = parts[0];
		return parts[1];
	}

	private static string Mac(byte[] key, string body)
	{
		using var hmac = new HMACSHA256(key);
		return B64(hmac.ComputeHash(Encoding.UTF8.GetBytes(body)));
	}

	private static byte[] FromB64(string s)
	{
		// Undo the URL-safe alphabet and restore the stripped padding.
		var restored = s.Replace('-', '+').Replace('_', '/');
		// Example: a 22-character string gets two '=' back, a multiple of four gets none.
		return Convert.FromBase64String(restored + new string('=', (4 - restored.Length % 4) % 4));
	}
}
