/*
 * Turns raw setting strings into visitor-tracking values: an on/off flag, a polling interval, and
 * an invite message. It also recognises a visitor's answer to an invite. The invite text goes
 * through VisitorQueue.SanitizeField, so it cannot carry a newline or colon.
 */
using System;

namespace SelriTo.Web.Util;

public static class VisitorTracking
{
	public const string EnabledSetting = "VisitorTracking.Enabled";
	public const string IntervalSetting = "VisitorTracking.IntervalSeconds";
	public const int DefaultIntervalSeconds = 45;
	public const int MinIntervalSeconds = 15;
	public const int MaxIntervalSeconds = 600;
	public const int MaxInviteMessageLength = 200;
	public const string DefaultInviteMessage = "Hi! Can I help you with anything?";

	/// <summary>
	/// Only "true", "1", "yes" and "on" enable it; "0", "no" and anything else give false.
	/// </summary>
	public static bool IsEnabled(string raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
			return false;

		var value = raw.Trim();
		return value.Equals("true", StringComparison.OrdinalIgnoreCase)
			|| value.Equals("1", StringComparison.Ordinal)
			|| value.Equals("yes", StringComparison.OrdinalIgnoreCase)
			|| value.Equals("on", StringComparison.OrdinalIgnoreCase);
	}

	public static int IntervalSeconds(string raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
			return DefaultIntervalSeconds;

		// Unparsable input falls back to the default, and parsed values are clamped. Example:
		// "abc" gives 45, "5" gives 15, "900" gives 600.
		if (!int.TryParse(raw.Trim(), out var value))
			return DefaultIntervalSeconds;

		if (value < MinIntervalSeconds)
			return MinIntervalSeconds;

		if (value > MaxIntervalSeconds)
			return MaxIntervalSeconds;

		return value;
	}

	public static string NormalizeInviteMessage(string raw)
	{
		var message = VisitorQueue.SanitizeField(raw);
		if (string.IsNullOrWhiteSpace(message))
			return DefaultInviteMessage;

		// After cutting to 200 characters, TrimEnd removes any space left at the end by the cut.
		return message.Length > MaxInviteMessageLength
			? message[..MaxInviteMessageLength].TrimEnd()
			: message;
	}

	public static bool IsInviteAnswer(string raw)
	{
		// A null raw value stays null and matches neither word, so it returns false.
		var value = raw?.Trim();
		return string.Equals(value, "accept", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(value, "decline", StringComparison.OrdinalIgnoreCase);
	}
}
