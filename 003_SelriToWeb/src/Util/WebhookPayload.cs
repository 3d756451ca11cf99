/*
 * Formats a webhook event as a chat-service message. Flatten serializes the event data and copies
 * its top-level properties into a case-insensitive string map. FormatForChatTool picks an emoji
 * and title for the event type and appends one bullet line for each field in a fixed list that has
 * a non-blank value. The text is returned as a JSON object under both "text" and "content".
 * IsChatToolUrl decides by host suffix whether a URL targets one of the recognised chat services.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace SelriTo.Web.Util;

public static class WebhookPayload
{
	public static bool IsChatToolUrl(string url)
	{
		if (string.IsNullOrWhiteSpace(url))
			return false;
		// A relative or malformed URL makes the Uri constructor throw, and the catch turns that
		// into false. The host is lowercased so the suffix checks ignore case.
		try
		{
			var host = new Uri(url).Host.ToLowerInvariant();
			return host.EndsWith("hooks.slack.com")
				|| host.EndsWith("webhook.office.com")
				|| host.EndsWith("outlook.office.com")
				|| host.EndsWith("discord.com")
				|| host.EndsWith("discordapp.com");
		}
		catch
		{
			return false;
		}
	}

	public static string FormatForChatTool(string eventType, object data)
	{
		var bag = Flatten(data);

		// Unknown event types get the bell emoji and keep the raw event type as their title.
		var emoji = eventType switch
		{
			"VISITOR_WAITCHAT"            => ":wave:",
			"CONVERSATION_START"          => ":speech_balloon:",
			"CONVERSATION_END"            => ":wave:",
			"CONVERSATION_MESSAGE"        => ":memo:",
			"CONVERSATION_STATUS_CHANGED" => ":label:",
			"SLA_BREACHED"                => ":alarm_clock:",
			"CONVERSATION_MERGED"         => ":link:",
			"AUTOMATION_RULE"             => ":gear:",
			"AGENT_ONLINE"                => ":green_circle:",
			"AGENT_OFFLINE"               => ":black_circle:",
			"EMAIL_RECEIVED"              => ":email:",
			"OFFLINE_MESSAGE"             => ":incoming_envelope:",
			_                             => ":bell:"
		};

		var title = eventType switch
		{
			"VISITOR_WAITCHAT"            => "New visitor waiting",
			"CONVERSATION_START"          => "Conversation started",
			"CONVERSATION_END"            => "Conversation ended",
			"CONVERSATION_MESSAGE"        => "New message",
			"CONVERSATION_STATUS_CHANGED" => "Conversation status changed",
			"SLA_BREACHED"                => "SLA target missed",
			"CONVERSATION_MERGED"         => "Conversations merged",
			"AUTOMATION_RULE"             => "Automation rule fired",
			"AGENT_ONLINE"                => "Agent online",
			"AGENT_OFFLINE"               => "Agent offline",
			"EMAIL_RECEIVED"              => "New email",
			"OFFLINE_MESSAGE"             => "New offline message",
			_                             => eventType
		};

		var sb = new StringBuilder();
		// Example header: "*:memo: New message*".
		sb.Append('*').Append(emoji).Append(' ').Append(title).Append('*');

		// Known fields in a fixed order; anything else is left out.
		AppendField(sb, bag, "displayName", "Visitor");
		AppendField(sb, bag, "email", "Email");
		AppendField(sb, bag, "agent", "Agent");
		AppendField(sb, bag, "department", "Department");
		AppendField(sb, bag, "question", "Question");
		AppendField(sb, bag, "message", "Message");
		AppendField(sb, bag, "status", "Status");

		var text = sb.ToString();
		// Both keys carry the same text, so a receiver reading either one gets the message.
		return JsonSerializer.Serialize(new { text, content = text });
	}

	private static Dictionary<string, string> Flatten(object data)
	{
		// Case-insensitive keys let a serialized property such as "DisplayName" match the
		// "displayName" lookup.
		var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		try
		{
			var json = JsonSerializer.Serialize(data);
			using var doc = JsonDocument.Parse(json);
			// Arrays, scalars and a null payload leave the map empty, so only the header line is
			// produced.
			if (doc.RootElement.ValueKind != JsonValueKind.Object)
				return result;
			foreach (var property in doc.RootElement.EnumerateObject())
			{
				// Strings are unwrapped, while numbers, booleans and nested objects keep their raw
				// JSON text. Null stays null, which AppendField later skips.
				result[property.Name] = property.Value.ValueKind switch
				{
					JsonValueKind.String => property.Value.GetString(),
					JsonValueKind.Null   => null,
					_                    => property.Value.ToString()
				};
			}
		}
		catch
		{
			// payload could not be serialized — keep what we have so we still emit the header line
		}
		return result;
	}

	private static void AppendField(StringBuilder sb, IReadOnlyDictionary<string, string> bag, string key, string label)
	{
		// Missing keys, null values and blank strings add nothing. Example: displayName "Ann"
		// appends "\n• *Visitor*: Ann".
		if (bag.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v))
			sb.Append("\n• *").Append(label).Append("*: ").Append(v);
	}
}
