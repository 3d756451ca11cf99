/*
 * Turns an agent event, named by method, into a push addressed to the given login, and builds the
 * broadcast message for a chat waiting on a human. The payload is serialized to JSON so its fields
 * can be read by name whatever its type. Unknown methods and payloads the serializer cannot handle
 * both give null. Each tag joins the event kind and session id, so repeats for one session
 * collapse on the device.
 */
using System.Text.Json;

namespace SelriTo.Web.Services.Push;

/// <summary>
/// Turns agent events into push messages. Returns null when the event is not
/// one a phone should buzz for.
/// </summary>
public static class PushNotifications
{
    /// <summary>
    /// Web defaults use camelCase names, so a SessionId property is read as "sessionId".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static WebPushService.Message? ForAgentEvent(string login, string method, object payload)
    {
        JsonElement root;
        try
        {
            root = JsonSerializer.SerializeToElement(payload, Json);
        }
        catch (NotSupportedException)
        {
            return null;
        }

        // A missing, non-integer or non-positive id becomes 0, which links to the dashboard root;
        // for example, 42 gives /dashboard/sessions?open=42.
        var sessionId = root.TryGetProperty("sessionId", out var id) && id.TryGetInt32(out var n) ? n : 0;
        var url = sessionId > 0 ? $"/dashboard/sessions?open={sessionId}" : "/dashboard/";

        // Absent or non-string fields read as "", so the callers below can fall back when the
        // value is empty.
        string Field(string name) => root.TryGetProperty(name, out var f) && f.ValueKind == JsonValueKind.String
            ? f.GetString() ?? ""
            : "";

        switch (method)
        {
            case "ConversationAssigned":
                return new WebPushService.Message(
                    [login],
                    "Conversation assigned to you",
                    (Field("displayName") is { Length: > 0 } name ? name : "A visitor") + " - assigned by " + Field("by"),
                    url,
                    $"assigned-{sessionId}");

            case "MentionCreated":
                return new WebPushService.Message(
                    [login],
                    (Field("byName") is { Length: > 0 } @by ? @by : Field("by")) + " mentioned you",
                    Field("preview"),
                    url,
                    $"mention-{sessionId}");

            // Underscores in kind become spaces, so "first_response" reads "first response".
            case "SlaBreached":
                return new WebPushService.Message(
                    [login],
                    "SLA target missed",
                    $"{(Field("displayName") is { Length: > 0 } sla ? sla : "A conversation")}: {Field("kind").Replace('_', ' ')} target ({Field("policy")})",
                    url,
                    $"sla-{sessionId}");

            default:
                return null;
        }
    }

    /// <summary>A visitor asked for a human. Everyone who could pick it up is told, once.</summary>
    public static WebPushService.Message WaitingChat(
        IReadOnlyCollection<string> agents, string? visitorName, string? department, string? question) =>
        new(
            agents,
            "New chat waiting",
            (string.IsNullOrWhiteSpace(visitorName) ? "A visitor" : visitorName)
            + (string.IsNullOrWhiteSpace(department) ? "" : " (" + department + ")")
            + (string.IsNullOrWhiteSpace(question) ? "" : ": " + question),
            "/dashboard/live-chat",
            "waiting");
}
