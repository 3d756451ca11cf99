/*
 * Maps Chatwoot API JSON records (contacts, conversations with their messages, labels and canned
 * responses) onto the import model. Each mapper reads fields through the ImportText helpers, and
 * when a record is unusable it adds an ImportProblem to the caller's list and returns null, so one
 * list gathers every skip of a run. The conversation mapper also sorts, de-duplicates, filters and
 * classifies the message list the caller fetched for that conversation. The class holds no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SelriTo.Web.Import;

/// <summary>
/// Chatwoot's source vocabulary mapped onto the import model. Pure functions over the API's
/// JSON shapes, so they are testable on captured payloads without any HTTP.
/// </summary>
public static class ChatwootMapper
{
    /// <summary>Company and location come from the contact's additional_attributes. Null when the contact is skipped.</summary>
    public static ImportContact? Contact(JsonElement c, List<ImportProblem> problems)
    {
        // Without a readable id there is nothing to link the contact by, so it is skipped and the
        // problem carries a null id.
        string? id = ImportText.Id(ImportText.Prop(c, "id"));
        if (id is null)
        {
            problems.Add(new("contact", null, "A contact without an id was skipped."));
            return null;
        }
        // Company, city and country are read from the nested additional_attributes object, while
        // name, email and phone sit on the contact itself.
        JsonElement attrs = ImportText.Prop(c, "additional_attributes");
        var contact = ImportText.Contact(id, ImportText.Str(c, "name"), ImportText.Str(c, "email"),
            ImportText.Str(c, "phone_number"), ImportText.Str(attrs, "company_name"),
            ImportText.Str(attrs, "city"), ImportText.Str(attrs, "country"), problems);
        // Checked only after the contact is built, so the problem that is recorded here carries
        // the contact's id.
        if (!contact.HasIdentity)
        {
            problems.Add(new("contact", id, "The contact has no name, email or phone and was skipped."));
            return null;
        }
        return contact;
    }

    /// <summary>meta.sender carries the conversation's contact; labels and messages are mapped alongside. Null when the conversation has no id.</summary>
    public static ImportConversation? Conversation(JsonElement conv, IReadOnlyList<JsonElement> messages,
        List<ImportProblem> problems)
    {
        string? id = ImportText.Id(ImportText.Prop(conv, "id"));
        if (id is null)
        {
            problems.Add(new("conversation", null, "A conversation without an id was skipped."));
            return null;
        }
        JsonElement meta = ImportText.Prop(conv, "meta");
        JsonElement sender = ImportText.Prop(meta, "sender");
        var result = new ImportConversation
        {
            ExternalId = id,
            OriginalStatus = ImportText.Str(conv, "status"),
            CreatedAt = ImportText.Time(ImportText.Prop(conv, "created_at")),
        };
        // The embedded sender is mapped with a throwaway problem list, so faults in it never reach
        // the caller's problems.
        string? senderId = ImportText.Id(ImportText.Prop(sender, "id"));
        if (senderId is not null)
        {
            result.ContactExternalId = senderId;
            result.Contact = ImportText.Contact(senderId, ImportText.Str(sender, "name"),
                ImportText.Str(sender, "email"), ImportText.Str(sender, "phone_number"),
                ImportText.Str(ImportText.Prop(sender, "additional_attributes"), "company_name"),
                ImportText.Str(ImportText.Prop(sender, "additional_attributes"), "city"),
                ImportText.Str(ImportText.Prop(sender, "additional_attributes"), "country"),
                new List<ImportProblem>());
        }
        JsonElement labels = ImportText.Prop(conv, "labels");
        // Only string entries are added as labels; any other kind of element is dropped without a
        // problem.
        if (labels.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement l in labels.EnumerateArray())
            {
                if (l.ValueKind == JsonValueKind.String)
                {
                    ImportText.AddLabel(result.Labels, l.GetString());
                }
            }
        }
        var seenMessage = new HashSet<string>();
        // Sorts oldest first: messages with no created_at sort before all others as
        // DateTime.MinValue, and ties break by numeric id, with non-numeric ids counting as 0. For
        // example, ids 7 and 5 with the same time come out as 5 then 7.
        foreach (JsonElement m in messages.OrderBy(m => ImportText.Time(ImportText.Prop(m, "created_at")) ?? System.DateTime.MinValue)
                                          .ThenBy(m => ImportText.Prop(m, "id") is { ValueKind: JsonValueKind.Number } p && p.TryGetInt64(out long v) ? v : 0))
        {
            string? messageId = ImportText.Id(ImportText.Prop(m, "id"));
            // A repeated id is skipped after its first occurrence in sorted order; messages with
            // no id are never treated as duplicates.
            if (messageId is not null && !seenMessage.Add(messageId)) continue;
            // Activity rows and messages of unknown type are not imported.
            int? type = MessageType(ImportText.Prop(m, "message_type"));
            bool isActivity = type is null or 2;
            if (isActivity) continue;
            bool isPrivate = ImportText.Prop(m, "private").ValueKind == JsonValueKind.True;
            // Attachments are only counted, never fetched: the count is folded into the text and
            // reported as AttachmentsSkipped.
            int attachments = ImportText.Prop(m, "attachments") is { ValueKind: JsonValueKind.Array } a ? a.GetArrayLength() : 0;
            string? text = ImportText.Clean(ImportText.Str(m, "content"));
            // A message is dropped only when it has neither cleaned text nor any attachment.
            if (text.Length == 0 && attachments == 0) continue;
            JsonElement sender2 = ImportText.Prop(m, "sender");
            // Private wins over type: any private message is a Note. Otherwise type 0 is Visitor,
            // while types 1 and 3 both become Agent.
            var kind = isPrivate ? ImportMessageKind.Note
                : type == 0 ? ImportMessageKind.Visitor : ImportMessageKind.Agent;
            // The timestamp falls back from the message's own created_at to the conversation's,
            // then to the current UTC time. The author prefers available_name over name.
            result.Messages.Add(new ImportMessage
            {
                ExternalId = messageId,
                Kind = kind,
                AuthorId = ImportText.Id(ImportText.Prop(sender2, "id")),
                AuthorName = ImportText.Str(sender2, "available_name") ?? ImportText.Str(sender2, "name"),
                At = ImportText.Time(ImportText.Prop(m, "created_at")) ?? result.CreatedAt ?? System.DateTime.UtcNow,
                Text = ImportText.WithAttachments(text, attachments),
                AttachmentsSkipped = attachments,
            });
        }
        // A resolved conversation with messages takes its close time from timestamp.
        if (result.Messages.Count > 0 && ImportText.Str(conv, "status") == "resolved")
        {
            result.ClosedAt = ImportText.Time(ImportText.Prop(conv, "timestamp"));
        }
        return result;
    }

    /// <summary>
    /// Chatwoot's message_type, as a number or by name: 0 incoming, 1 outgoing, 2 activity, 3 template.
    /// Anything else is null.
    /// </summary>
    private static int? MessageType(JsonElement e) =>
        e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int n) ? (n is >= 0 and <= 3 ? n : (int?)null)
        : e.ValueKind == JsonValueKind.String ? e.GetString() switch
        {
            "incoming" => 0, "outgoing" => 1, "activity" => 2, "template" => 3, _ => null,
        }
        : null;

    /// <summary>Labels imported as config, matched to conversations by title.</summary>
    public static ImportLabel? Label(JsonElement l, List<ImportProblem> problems)
    {
        // A label without an id falls back to its title as its id, so a problem can still name it.
        string? id = ImportText.Id(ImportText.Prop(l, "id")) ?? ImportText.Str(l, "title");
        string? name = ImportText.LabelName(ImportText.Str(l, "title"));
        if (id is null || name is null)
        {
            problems.Add(new("label", id, "The label name cannot be used here (empty, over 40 characters, or with , ; |)."));
            return null;
        }
        // A color that does not normalise becomes #64748b, and the description is passed through
        // ContactRules.Clean with a limit of 200.
        return new ImportLabel
        {
            ExternalId = id,
            Name = name,
            Color = Util.ConversationLabels.NormalizeColor(ImportText.Str(l, "color")) ?? "#64748b",
            Description = SelriTo.Core.Contacts.ContactRules.Clean(ImportText.Str(l, "description"), 200),
        };
    }

    public static ImportCanned? Canned(JsonElement c, List<ImportProblem> problems)
    {
        string? id = ImportText.Id(ImportText.Prop(c, "id"));
        string? shortcut = SelriTo.Core.Contacts.ContactRules.Clean(ImportText.Str(c, "short_code"), 40);
        // Null content becomes an empty string and surrounding whitespace is trimmed before the
        // length checks.
        string? body = (ImportText.Str(c, "content") ?? string.Empty).Trim();
        if (id is null || body.Length == 0)
        {
            problems.Add(new("canned", id, "A canned response without content was skipped."));
            return null;
        }
        // A body over 4000 characters is skipped whole rather than truncated.
        if (body.Length > 4000)
        {
            problems.Add(new("canned", id, "The canned response is longer than " + 4000 + " characters and was skipped."));
            return null;
        }
        // Title is the shortcut when there is one, otherwise the body cut to 60 characters. For
        // example, a 100-character body with no shortcut gets its first 60 characters as the
        // title.
        return new ImportCanned
        {
            ExternalId = id, Shortcut = shortcut,
            Title = shortcut ?? (body.Length <= 60 ? body : body[..60]),
            Body = body,
        };
    }
}
