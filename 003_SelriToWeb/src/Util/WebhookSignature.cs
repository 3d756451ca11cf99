/*
 * Computes webhook signatures in two forms. One is an HMAC-SHA1 over the event type directly
 * followed by the timestamp, encoded as base64. The other is an HMAC-SHA256 over "timestamp.body",
 * returned as lowercase hex, with the header form adding a "sha256=" prefix. A null key or secret
 * is used as an empty key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Web.Util;

public static class WebhookSignature
{
	public static string LegacySha1(string key, string eventType, string timestamp)
	{
		// The shared key is the HMAC key; the message is the event type followed by the timestamp.
		using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key ?? string.Empty));
		var data = Encoding.UTF8.GetBytes(eventType + timestamp);
		var hash = hmac.ComputeHash(data);
		return Convert.ToBase64String(hash);
	}

	public static string BodySha256Hex(string secret, string timestamp, string body)
	{
		using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty));
		var data = Encoding.UTF8.GetBytes($"{timestamp}.{body}");
		var hash = hmac.ComputeHash(data);
		// Convert.ToHexString yields uppercase, so the result is lowered to give lowercase hex.
		return Convert.ToHexString(hash).ToLowerInvariant();
	}

	public static string BodySha256Header(string secret, string timestamp, string body)
		=> "sha256=" + BodySha256Hex(secret, timestamp, body);
}
