/*
 * JSON shapes for contacts, companies, saved contact segments, custom attribute definitions,
 * contact imports, merges and the activity timeline. Contact and company lists arrive as a page of
 * Items with a Total, while a timeline page carries a NextBefore string instead of a total.
 * Company shapes rename the server's short fields, such as id, name, contacts and open, with
 * JsonPropertyName, so their property names don't match the wire.
 */
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

public sealed class ContactPageResult
{
    public List<ContactListItem> Items { get; set; } = new();
    /// <summary>
    /// Read as sent and kept separate from Items.Count, so it can differ from how many items this
    /// page holds.
    /// </summary>
    public int Total { get; set; }
}

public sealed class ContactListItem
{
    public int ContactId { get; set; }
    public string Name { get; set; } = "";
    public string? Email { get; set; }
    public string? Phone { get; set; }
    /// <summary>
    /// Company is a text field kept beside the linked CompanyId and CompanyName, and each of these
    /// can be null on its own.
    /// </summary>
    public string? Company { get; set; }
    public int? CompanyId { get; set; }
    public string? CompanyName { get; set; }
    public List<string> Labels { get; set; } = new();
    public int ConversationCount { get; set; }
    public DateTime? LastSeenAt { get; set; }
}

/// <summary>GET contacts/{id}.</summary>
public sealed class ContactDetail
{
    public int ContactId { get; set; }
    public string Name { get; set; } = "";
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Company { get; set; }
    public int? CompanyId { get; set; }
    public string? CompanyName { get; set; }
    public string? Location { get; set; }
    public string? Country { get; set; }
    public List<string> Labels { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public bool Erased { get; set; }
    /// <summary>
    /// Attribute values may be null, and keys are read as the server sends them.
    /// </summary>
    public Dictionary<string, string?> Attributes { get; set; } = new();
    /// <summary>
    /// Reads canManage, and ChannelIdentities below reads channels.
    /// </summary>
    [JsonPropertyName("canManage")] public bool CanEdit { get; set; }
    [JsonPropertyName("channels")] public List<ContactChannelIdentity> ChannelIdentities { get; set; } = new();
}

public sealed class ContactChannelIdentity
{
    public string Kind { get; set; } = "";
    public string Identifier { get; set; } = "";
    public string? DisplayName { get; set; }
    public DateTime? LastSeenAt { get; set; }
}

public sealed class ContactNoteInfo
{
    public int NoteId { get; set; }
    public string AuthorId { get; set; } = "";
    public string? AuthorName { get; set; }
    public string Body { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Reads canDelete, so it reflects whether the server allows deletion rather than authorship.
    /// </summary>
    [JsonPropertyName("canDelete")] public bool Mine { get; set; }
}

public sealed class ContactConversation
{
    public int SessionId { get; set; }
    public DateTime BeginTime { get; set; }
    public string AgentUserId { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Question { get; set; }
}

/// <summary>A saved contact filter; serialized camelCase with nulls left out (ApiClient.SerializeFilter).</summary>
public sealed class ContactFilterModel
{
    /// <summary>
    /// Each criterion is nullable, so one that was never set stays null and drops out of the saved
    /// JSON.
    /// </summary>
    public List<ContactCondition>? Conditions { get; set; }
    public string? ConversationLabel { get; set; }
    public string? ContactLabel { get; set; }
    public int? LastSeenWithinDays { get; set; }
    public int? CompanyId { get; set; }
}

public sealed class ContactCondition
{
    public string Field { get; set; } = "";
    public string Op { get; set; } = "";
    public string? Value { get; set; }
}

public sealed class ContactSegmentInfo
{
    public int SegmentId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Null when the segment comes back without a filter.
    /// </summary>
    public ContactFilterModel? Filter { get; set; }
}

/// <summary>A custom attribute's definition (contacts, companies and conversations share the shape).</summary>
public sealed class ContactAttributeDefinition
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Starts as text when the server sends no type, and Options is null when none are sent.
    /// </summary>
    public string Type { get; set; } = "text";
    public List<string>? Options { get; set; }
}

public sealed class ContactImportResult
{
    public int Created { get; set; }
    public int Updated { get; set; }
    /// <summary>
    /// The wire names cross over: the count called skipped lands in SkippedCount, while the Skipped
    /// list reads skippedRows.
    /// </summary>
    [JsonPropertyName("skipped")] public int SkippedCount { get; set; }
    public List<string> IgnoredColumns { get; set; } = new();
    [JsonPropertyName("skippedRows")] public List<ImportSkippedRow> Skipped { get; set; } = new();
}

public sealed class ImportSkippedRow
{
    /// <summary>
    /// The line the server reported for the skipped row, given together with its Reason.
    /// </summary>
    public int Line { get; set; }
    public string Reason { get; set; } = "";
}

public sealed class ContactMergeResult
{
    /// <summary>
    /// Counts of what the merge moved, read from the server's conversations, notes and attributes
    /// fields.
    /// </summary>
    [JsonPropertyName("conversations")] public int MovedConversations { get; set; }
    [JsonPropertyName("notes")] public int MovedNotes { get; set; }
    [JsonPropertyName("attributes")] public int MovedAttributes { get; set; }
}

public sealed class CompanyPageResult
{
    public List<CompanyListItem> Items { get; set; } = new();
    public int Total { get; set; }
}

public sealed class CompanyListItem
{
    [JsonPropertyName("id")] public int CompanyId { get; set; }
    public string Name { get; set; } = "";
}

public sealed class CompanyDetail
{
    [JsonPropertyName("id")] public int CompanyId { get; set; }
    public string Name { get; set; } = "";
    public List<string> Domains { get; set; } = new();
    public Dictionary<string, string?> Attributes { get; set; } = new();
    /// <summary>
    /// Both are counts, read from the contacts and open fields.
    /// </summary>
    [JsonPropertyName("contacts")] public int ContactCount { get; set; }
    [JsonPropertyName("open")] public int OpenConversations { get; set; }
    public DateTime? LastActivityAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class CompanyContact
{
    [JsonPropertyName("id")] public int ContactId { get; set; }
    public string Name { get; set; } = "";
    public string? Email { get; set; }
    /// <summary>
    /// Reads lastSeen, while ContactListItem binds LastSeenAt by its own name.
    /// </summary>
    [JsonPropertyName("lastSeen")] public DateTime? LastSeenAt { get; set; }
}

public sealed class CompanyConversation
{
    /// <summary>
    /// Reads id, and DisplayName below reads name, whereas ContactConversation binds SessionId by
    /// its own name.
    /// </summary>
    [JsonPropertyName("id")] public int SessionId { get; set; }
    public DateTime BeginTime { get; set; }
    public int? ContactId { get; set; }
    [JsonPropertyName("name")] public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Question { get; set; }
}

public sealed class CompanyNoteInfo
{
    [JsonPropertyName("id")] public int NoteId { get; set; }
    public string AuthorId { get; set; } = "";
    public string? AuthorName { get; set; }
    public string Body { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Not renamed, unlike ContactNoteInfo.Mine, which reads canDelete.
    /// </summary>
    public bool Mine { get; set; }
}

public sealed class CompanyLinkPreview
{
    /// <summary>
    /// A count read from the server's count field.
    /// </summary>
    [JsonPropertyName("count")] public int Matching { get; set; }
}

public sealed class CompanySuggestionInfo
{
    /// <summary>
    /// Null when the server sends no company id.
    /// </summary>
    public int? CompanyId { get; set; }
    public string Name { get; set; } = "";
    public string Domain { get; set; } = "";
    public bool AlreadyLinked { get; set; }
}

public sealed class CompanyMergeResult
{
}

public sealed class TimelinePageInfo
{
    public List<TimelineEntry> Items { get; set; } = new();
    /// <summary>
    /// Null when the server sends no value, and the page carries no total.
    /// </summary>
    public string? NextBefore { get; set; }
}

public sealed class TimelineEntry
{
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// The contact fields and SessionId are nullable, so an entry can stand without them.
    /// </summary>
    public int? ContactId { get; set; }
    public string? ContactName { get; set; }
    public DateTime At { get; set; }
    public string? Text { get; set; }
    public int? SessionId { get; set; }
}
