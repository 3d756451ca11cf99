/*
 * Typed shapes for the conversation API's JSON: list rows, the open conversation's detail, saved
 * views, messages, notes, merge and bulk-action results, attachments, reply templates and
 * translation items. The properties carry no logic apart from a few read-only helpers. Where a
 * JSON key differs from the property name, a JsonPropertyName attribute maps it. Initialized
 * defaults such as empty strings and empty lists stay in place when a response leaves a key out,
 * so callers can read them without first checking for null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

/// <summary>A row of GET sessions (the conversation list).</summary>
public sealed class SessionInfo
{
    public int SessionId { get; set; }
    public DateTime BeginTime { get; set; }
    public int DepartmentId { get; set; }
    /// <summary>
    /// The server sends this as "department"; DepartmentId holds the numeric id beside it.
    /// </summary>
    [JsonPropertyName("department")] public string? DepartmentName { get; set; }
    public string AgentUserId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string? Question { get; set; }
    public int? AgentRating { get; set; }
    public string? Tags { get; set; }
    public DateTime ActiveTime { get; set; }
    public string Status { get; set; } = "";
    public string Priority { get; set; } = "";
    public string? Assignee { get; set; }
    public DateTime? SnoozedUntil { get; set; }
    /// <summary>
    /// Starts empty, so a row with no breaches enumerates to nothing instead of failing on null.
    /// </summary>
    public List<string> SlaBreaches { get; set; } = new();
    public bool Muted { get; set; }
    public bool OutsideHours { get; set; }
    public int? InboxId { get; set; }
    /// <summary>
    /// Falls back to "web" when the row sends no channel.
    /// </summary>
    public string Channel { get; set; } = "web";
    /// <summary>
    /// Read from "inbox"; InboxId carries the numeric key.
    /// </summary>
    [JsonPropertyName("inbox")] public string? InboxName { get; set; }
    public int? MergedIntoId { get; set; }
    public int? TeamId { get; set; }
    public int? SiteId { get; set; }
    public string? Site { get; set; }
}

/// <summary>GET sessions/{id}: the open conversation's side panel.</summary>
public sealed class ConversationDetail
{
    public int SessionId { get; set; }
    public string DisplayName { get; set; } = "";
    public string? CustomerId { get; set; }
    public string? Email { get; set; }
    public string? Question { get; set; }
    public string? Tags { get; set; }
    public string? InternalNotes { get; set; }
    public string? IPAddress { get; set; }
    public string? PageUrl { get; set; }
    public string? Status { get; set; }
    public string? Priority { get; set; }
    /// <summary>
    /// The JSON key is "assignee"; the property name marks the value as an identifier.
    /// </summary>
    [JsonPropertyName("assignee")] public string? AssigneeId { get; set; }
    public DateTime? SnoozedUntil { get; set; }
    public bool Muted { get; set; }
    /// <summary>"full" when the agent may change the conversation.</summary>
    public string Access { get; set; } = "";
    public int? InboxId { get; set; }
    public string? Channel { get; set; }
    public string? Inbox { get; set; }
    public int? TeamId { get; set; }
    public int? SiteId { get; set; }
    public string? Site { get; set; }
    public int? MergedIntoId { get; set; }
}

public sealed class ConversationViewsInfo
{
    public List<ConversationViewInfo> Views { get; set; } = new();
    public bool CanShare { get; set; }
}

/// <summary>A saved (or built-in) conversation view and the filters it stores.</summary>
public sealed class ConversationViewInfo
{
    /// <summary>
    /// The view's string key comes from "id". ViewId is a separate nullable number, so a view can
    /// have a key with no numeric id.
    /// </summary>
    [JsonPropertyName("id")] public string Key { get; set; } = "";
    public int? ViewId { get; set; }
    public string Name { get; set; } = "";
    public bool Shared { get; set; }
    /// <summary>
    /// Read from "system".
    /// </summary>
    [JsonPropertyName("system")] public bool BuiltIn { get; set; }
    public bool Mine { get; set; }
    public bool CanEdit { get; set; }
    public int? Count { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement so any filter shape survives. When the key is missing, this is the
    /// default element with ValueKind Undefined. TryGetProperty throws on anything but an object,
    /// so Away and Filter check for Object first. Away needs a JSON true: {"away":true} gives true,
    /// but {"away":"true"} gives false. Filter turns {"status":""} into null and {"inboxId":3} into
    /// "3".
    /// </summary>
    public JsonElement Filters { get; set; }

    /// <summary>Whether the view narrows to conversations that came in outside business hours.</summary>
    [JsonIgnore] public bool Away => Filters.ValueKind == JsonValueKind.Object
        && Filters.TryGetProperty("away", out var a) && a.ValueKind == JsonValueKind.True;

    /// <summary>A stored filter's value as text, or null when the view does not set it.</summary>
    public string? Filter(string name) =>
        Filters.ValueKind == JsonValueKind.Object && Filters.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => string.IsNullOrEmpty(v.GetString()) ? null : v.GetString(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.ToString(),
                _ => null,
            }
            : null;
}

/// <summary>
/// One message of a conversation; Delivery and DeliveryError are nullable text and are not parsed
/// here.
/// </summary>
public sealed class MessageInfo
{
    public int MessageId { get; set; }
    public DateTime MsgTime { get; set; }
    public string? Sender { get; set; }
    public string? SenderId { get; set; }
    public string? Text { get; set; }
    public bool FromCustomer { get; set; }
    public string? Delivery { get; set; }
    public string? DeliveryError { get; set; }
}

public sealed class NoteInfo
{
    public int NoteId { get; set; }
    public string AuthorId { get; set; } = "";
    public string? AuthorName { get; set; }
    public string Body { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Counts of the messages and notes a merge moved.
/// </summary>
public sealed class MergeResult
{
    public int MessagesMoved { get; set; }
    public int NotesMoved { get; set; }
}

public sealed class MergeCandidate
{
    public int SessionId { get; set; }
    public string DisplayName { get; set; } = "";
    public DateTime BeginTime { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>
/// One counter per outcome of a bulk action, plus an optional Error text; the type does not check
/// that the counts add up to anything.
/// </summary>
public sealed class BulkActionResult
{
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public int Forbidden { get; set; }
    public int NotFound { get; set; }
    public int Failed { get; set; }
    public string? Error { get; set; }
}

public sealed class ConversationSlaInfo
{
}

/// <summary>
/// The attribute definitions arrive with a list of required keys and a string-to-string map of
/// values; all three start empty when their keys are absent.
/// </summary>
public sealed class ConversationAttributesInfo
{
    public List<ContactAttributeDefinition> Attributes { get; set; } = new();
    public List<string> Required { get; set; } = new();
    public Dictionary<string, string> Values { get; set; } = new();
}

/// <summary>
/// Url is nullable independently of Available, so a link built from it needs both checked.
/// </summary>
public sealed class AttachmentInfo
{
    public string Name { get; set; } = "";
    public bool Available { get; set; }
    public string? Url { get; set; }
    public string? ContentType { get; set; }
    public long? Size { get; set; }
    public string? Sender { get; set; }
    public bool FromCustomer { get; set; }
    public DateTime At { get; set; }
    public int SessionId { get; set; }
}

public sealed class SnoozePreview
{
}

/// <summary>
/// Status defaults to an empty string; Error and Detail stay null unless the response sends them.
/// </summary>
public sealed class ReplyResultInfo
{
    public string Status { get; set; } = "";
    public string? Error { get; set; }
    public string? Detail { get; set; }
}

public sealed class ReplyTemplatesInfo
{
    public List<ChannelTemplateInfo> Templates { get; set; } = new();
}

public sealed class RenderedTemplate
{
    public string Text { get; set; } = "";
}

public sealed class MentionCount
{
    public int Count { get; set; }
}

public sealed class CopilotTranslations
{
    public List<CopilotTranslationItem> Items { get; set; } = new();
}

/// <summary>
/// Direction decides how Original below reads Text.
/// </summary>
public sealed class CopilotTranslationItem
{
    public int MessageId { get; set; }
    public string Direction { get; set; } = "";
    /// <summary>
    /// For Direction "out" and Text "Hello", Original is "Hello"; for any other direction,
    /// including "in", it is null. Original has no setter, so deserialization never assigns it.
    /// </summary>
    public string? Text { get; set; }
    /// <summary>An outgoing item's text is the agent's original (the server sends it as <c>text</c>).</summary>
    public string? Original => Direction == "out" ? Text : null;
}

public sealed class CopilotOutbound
{
    /// <summary>
    /// Read from and written to the JSON key "text".
    /// </summary>
    [JsonPropertyName("text")] public string Translated { get; set; } = "";
}
