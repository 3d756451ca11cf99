using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Web.Channels;

namespace SelriTo.Web.Util;

/// <summary>What an answering bot sent: a reply and/or an interactive message, and whether to hand over.</summary>
public sealed record AgentBotAnswer(string? Reply, InteractiveMessage? Interactive, bool Handoff, string? HandoffReason);

/// <summary>
/// The wire rules between SelriTo and an external answering bot. Events go to the bot's webhook as
/// {"event":…,"data":…} with X-SelriTo-Event, X-SelriTo-Timestamp and X-SelriTo-Signature
/// (sha256=HMAC of "timestamp.body" with the bot's secret). The bot answers in the webhook's response
/// body or later through api/v1/bot/conversations/{id}/messages with its bearer token, as
/// {"content":"…","interactive":{…},"handoff":true,"reason":"…"}.
/// </summary>
public static class AgentBotProtocol
{
    public const int MaxReplyLength = 4000;
    public const int MaxReasonLength = 200;
    private const string TokenPrefix = "sbt_";

    /// <summary>Positive ids from the stored comma list ("3,7").</summary>
    public static IReadOnlyList<int> ParseIds(string? stored)
        => (stored ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var id) ? id : 0).Where(id => id > 0).Distinct().ToList();

    /// <summary>The stored comma list of the positive ids; null for none.</summary>
    public static string? JoinIds(IEnumerable<int> ids)
    {
        var list = ids.Where(id => id > 0).Distinct().ToList();
        return list.Count == 0 ? null : string.Join(",", list);
    }

    /// <summary>A new bearer token for a bot's API calls.</summary>
    public static string NewToken() => TokenPrefix + ChannelSecretProtector.NewToken(32);

    /// <summary>The stored form of a token: lower-case hex SHA-256 (64 characters).</summary>
    public static string HashToken(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim()))).ToLowerInvariant();

    /// <summary>The token from "Authorization: Bearer …" or, failing that, the bot token header; null when neither has one.</summary>
    public static string? ReadToken(string? authorization, string? tokenHeader)
    {
        var auth = authorization?.Trim();
        if (!string.IsNullOrEmpty(auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var bearer = auth[7..].Trim();
            if (bearer.Length > 0) return bearer;
        }
        var header = tokenHeader?.Trim();
        return string.IsNullOrEmpty(header) ? null : header;
    }

    /// <summary>Reads a bot's answer; null with <paramref name="error"/> when it is not one.</summary>
    public static AgentBotAnswer? ParseAnswer(string? json, out string? error)
    {
        error = null;
        JsonObject? o;
        try { o = string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { o = null; }
        if (o is null)
        {
            error = "The body must be a JSON object.";
            return null;
        }

        string? reply = null;
        if (o["content"] is { } content)
        {
            if (content is not JsonValue cv || !cv.TryGetValue<string>(out var text))
            {
                error = "content must be a string.";
                return null;
            }
            reply = text.Trim();
            if (reply.Length > MaxReplyLength)
            {
                error = $"content is longer than {MaxReplyLength} characters.";
                return null;
            }
            if (reply.Length == 0) reply = null;
        }

        InteractiveMessage? interactive = null;
        if (o["interactive"] is JsonObject io)
        {
            interactive = InteractiveMessage.Parse(io.ToJsonString(), out var interactiveError);
            if (interactive is null)
            {
                error = "interactive: " + (interactiveError ?? "not a valid interactive message.");
                return null;
            }
        }

        var handoff = o["handoff"] is JsonValue hv && hv.TryGetValue<bool>(out var h) && h;
        string? reason = null;
        if (o["reason"] is JsonValue rv && rv.TryGetValue<string>(out var r) && !string.IsNullOrWhiteSpace(r))
            reason = r.Trim().Length <= MaxReasonLength ? r.Trim() : r.Trim()[..MaxReasonLength];
        return new AgentBotAnswer(reply, interactive, handoff, reason);
    }

    /// <summary>The event body sent to a bot's webhook.</summary>
    public static string EventJson(string eventName, AgentBot bot, SupportSession session, SupportMessage? message,
        string? reason = null)
    {
        var data = new JsonObject
        {
            ["bot"] = new JsonObject { ["id"] = bot.AgentBotId, ["name"] = bot.Name },
            ["conversation"] = new JsonObject
            {
                ["id"] = session.SessionId,
                ["channel"] = session.InboxId is null ? "web" : "inbox",
                ["inboxId"] = session.InboxId,
                ["departmentId"] = session.DepartmentId,
                ["status"] = ConversationState.EffectiveStatus(session),
                ["messagesUrl"] = $"/api/v1/bot/conversations/{session.SessionId}/messages",
            },
            ["contact"] = new JsonObject { ["name"] = session.DisplayName, ["email"] = session.Email },
        };
        if (message is not null)
            data["message"] = new JsonObject
            {
                ["id"] = message.MessageId,
                ["content"] = message.Text,
                ["createdAt"] = DateTime.SpecifyKind(message.MsgTime, DateTimeKind.Utc),
            };
        if (reason is not null) data["reason"] = reason;
        return new JsonObject { ["event"] = eventName, ["data"] = data }.ToJsonString();
    }

    /// <summary>The X-SelriTo-Signature value of a body: sha256=HMAC-SHA256(secret, "timestamp.body") in hex.</summary>
    public static string Sign(string secret, string timestamp, string body)
        => WebhookSignature.BodySha256Header(secret, timestamp, body);
}
