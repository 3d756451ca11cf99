using System.Text.Json;
using SelriTo.Web.Util;

namespace SelriTo.Web.Import;

/// <summary>
/// Reads an uploaded export into an <see cref="ImportBatch"/>. Three shapes are known: a contacts CSV
/// ("contacts-csv"), an Intercom JSON export with "conversations" ("intercom-json"), and SelriTo's own
/// import JSON ("json": contacts, labels, cannedResponses, conversations with messages). The shape is
/// told from the content, so the same stored payload parses the same way when a job is resumed.
/// </summary>
public static class ImportFiles
{
    /// <summary>
    /// The file's shape is decided from its content alone, never from the file name. Empty content
    /// fails, and anything not starting with '{' or '[' is read as CSV.
    /// </summary>
    public static ImportFileResult Parse(string? fileName, string content)
    {
        var name = Path.GetFileName(fileName ?? "");
        // The display name keeps only the file part and is cut to 200 characters. A blank name
        // becomes "Import".
        var sourceName = string.IsNullOrWhiteSpace(name) ? "Import" : name.Length <= 200 ? name : name[..200];
        // The BOM is stripped first; otherwise a JSON file saved with a BOM would fail the '{'
        // test and be read as CSV.
        var text = (content ?? "").TrimStart('\uFEFF').Trim();
        if (text.Length == 0) return ImportFileResult.Fail("The file is empty.");
        if (text[0] is not ('{' or '[')) return Csv(text, sourceName);

        JsonElement root;
        try
        {
            // Nesting is capped at 64 levels, and trailing commas are tolerated.
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 64, AllowTrailingCommas = true });
            // Clone lets the root outlive the document, which is disposed when this block ends.
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            return ImportFileResult.Fail("The file is not valid JSON: " + ex.Message);
        }

        var conversations = ImportText.Prop(root, "conversations");
        // A file counts as Intercom when it declares "conversation.list" or when any conversation
        // carries conversation_parts. Everything else is read as SelriTo's own JSON.
        bool intercom = ImportText.Str(root, "type") == "conversation.list"
            || (conversations.ValueKind == JsonValueKind.Array && conversations.EnumerateArray()
                .Any(c => ImportText.Prop(c, "conversation_parts").ValueKind != JsonValueKind.Undefined));
        var batch = intercom ? Intercom(root) : Own(root);
        // Skipped items alone do not make an import: a file whose every item was rejected fails
        // here, and its problems are dropped.
        if (batch.Contacts.Count + batch.Conversations.Count + batch.Labels.Count + batch.Canned.Count == 0)
            return ImportFileResult.Fail("Nothing to import was found in the file (no contacts, conversations, labels or canned responses).");

        var source = intercom ? "intercom-json" : "json";
        // The workspace or source the file names keeps the mappings of two exports of one place together.
        var origin = ImportText.Id(ImportText.Str(root, intercom ? "app_id" : "source") ?? "") ?? "file";
        return new ImportFileResult { Source = source, SourceKey = source + ":" + origin, SourceName = sourceName, Batch = batch };
    }

    /// <summary>A contacts CSV: a header row with name and/or email, and optionally id, phone, company, location, country.</summary>
    private static ImportFileResult Csv(string text, string sourceName)
    {
        // Split returns an error message, or null on success.
        if (ContactCsv.Split(text, out var records) is { } error) return ImportFileResult.Fail(error);
        if (records.Count < 2) return ImportFileResult.Fail("The CSV file has no rows under its header.");
        var header = records[0].Fields.Select(h => h.Trim().ToLowerInvariant()).ToList();
        // Returns the first matching column, or -1. Headers are compared trimmed and lower-cased,
        // so " Email" matches "email".
        int Col(params string[] names) => header.FindIndex(h => names.Contains(h));
        int id = Col("id", "external_id"), nameCol = Col("name"), email = Col("email"), phone = Col("phone", "phone_number"),
            company = Col("company"), location = Col("location", "city"), country = Col("country");
        if (nameCol < 0 && email < 0) return ImportFileResult.Fail("The header row needs a 'name' or an 'email' column.");

        var batch = new ImportBatch();
        foreach (var (line, fields) in records.Skip(1))
        {
            // Null for a missing column (-1), a row shorter than the header, or a blank cell.
            string? Cell(int c) => c >= 0 && c < fields.Count && fields[c].Trim().Length > 0 ? ContactCsv.Unguard(fields[c]) : null;
            // Without an id column the row is known by its email, then by its phone, then by its content.
            var externalId = ImportText.Id(Cell(id)) ?? SelriTo.Core.Contacts.ContactRules.NormalizeEmail(Cell(email))
                ?? ImportText.Id(Cell(phone)) ?? "row:" + ImportText.Hash(string.Join("\u001f", fields))[..24];
            var contact = ImportText.Contact(externalId, Cell(nameCol), Cell(email), Cell(phone), Cell(company),
                Cell(location), Cell(country), batch.Problems);
            if (contact.HasIdentity) batch.Contacts.Add(contact);
            else batch.Problems.Add(new("contact", "line " + line, "The row has no name, email or phone and was skipped."));
        }
        // Every CSV import uses the same source key, so all of them share one set of mappings.
        return new ImportFileResult { Source = "contacts-csv", SourceKey = "contacts-csv", SourceName = sourceName, Batch = batch };
    }

    /// <summary>Oldest first; messages at the same time keep the file's order.</summary>
    private static void SortByTime(List<ImportMessage> messages)
    {
        // OrderBy is stable, unlike List.Sort, which keeps file order for equal times. The list is
        // refilled in place because the caller holds it.
        var sorted = messages.OrderBy(m => m.At).ToList();
        messages.Clear();
        messages.AddRange(sorted);
    }

    /// <summary>
    /// A missing, null or non-array value yields nothing instead of throwing.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>SelriTo's import JSON.</summary>
    private static ImportBatch Own(JsonElement root)
    {
        var batch = new ImportBatch();
        foreach (var c in Array(ImportText.Prop(root, "contacts")))
            if (OwnContact(c, batch.Problems) is { } contact) batch.Contacts.Add(contact);
        foreach (var l in Array(ImportText.Prop(root, "labels")))
        {
            // A label without an id is known by its raw name.
            var id = ImportText.Id(ImportText.Prop(l, "id")) ?? ImportText.Str(l, "name");
            var name = ImportText.LabelName(ImportText.Str(l, "name"));
            if (id is null || name is null) { batch.Problems.Add(new("label", id, "The label name cannot be used here (empty, over 40 characters, or with , ; |).")); continue; }
            batch.Labels.Add(new ImportLabel
            {
                ExternalId = id, Name = name,
                Color = ConversationLabels.NormalizeColor(ImportText.Str(l, "color")) ?? "#64748b",
                Description = SelriTo.Core.Contacts.ContactRules.Clean(ImportText.Str(l, "description"), 200),
            });
        }
        foreach (var c in Array(ImportText.Prop(root, "cannedResponses")))
        {
            var id = ImportText.Id(ImportText.Prop(c, "id"));
            var body = (ImportText.Str(c, "body") ?? "").Trim();
            // An over-long body is rejected, not truncated.
            if (id is null || body.Length == 0 || body.Length > ImportText.MaxCannedBodyLength)
            {
                batch.Problems.Add(new("canned", id, $"A canned response needs an id and a body of at most {ImportText.MaxCannedBodyLength} characters; skipped."));
                continue;
            }
            var shortcut = SelriTo.Core.Contacts.ContactRules.Clean(ImportText.Str(c, "shortcut"), 40);
            // The title falls back to the shortcut, then to the body's first 60 characters. A
            // 100-character body gives a 60-character title.
            var title = SelriTo.Core.Contacts.ContactRules.Clean(ImportText.Str(c, "title"), 120) ?? shortcut ?? (body.Length <= 60 ? body : body[..60]);
            batch.Canned.Add(new ImportCanned { ExternalId = id, Shortcut = shortcut, Title = title, Body = body });
        }
        foreach (var conv in Array(ImportText.Prop(root, "conversations")))
        {
            var id = ImportText.Id(ImportText.Prop(conv, "id"));
            if (id is null) { batch.Problems.Add(new("conversation", null, "A conversation without an id was skipped.")); continue; }
            var result = new ImportConversation
            {
                ExternalId = id,
                ContactExternalId = ImportText.Id(ImportText.Prop(conv, "contactId")),
                Subject = ImportText.Clean(ImportText.Str(conv, "subject")) is { Length: > 0 } s ? s : null,
                OriginalStatus = ImportText.Str(conv, "status"),
                CreatedAt = ImportText.Time(ImportText.Prop(conv, "createdAt")),
                ClosedAt = ImportText.Time(ImportText.Prop(conv, "closedAt")),
            };
            if (ImportText.Prop(conv, "contact") is { ValueKind: JsonValueKind.Object } embedded
                && OwnContact(embedded, batch.Problems) is { } contact)
            {
                result.Contact = contact;
                // An explicit contactId wins over the embedded contact's own id.
                result.ContactExternalId ??= contact.ExternalId;
            }
            foreach (var l in Array(ImportText.Prop(conv, "labels")))
                if (l.ValueKind == JsonValueKind.String) ImportText.AddLabel(result.Labels, l.GetString());
            foreach (var m in Array(ImportText.Prop(conv, "messages")))
            {
                var kind = ImportText.Str(m, "kind")?.ToLowerInvariant() switch
                {
                    "visitor" or "customer" or "contact" => ImportMessageKind.Visitor,
                    "agent" => ImportMessageKind.Agent,
                    "note" => ImportMessageKind.Note,
                    _ => (ImportMessageKind?)null,
                };
                // Only a whole number that fits an int counts; negatives become 0, and 3.5 or an
                // absent value gives 0.
                var attachments = ImportText.Prop(m, "attachments") is { ValueKind: JsonValueKind.Number } a && a.TryGetInt32(out var n) ? Math.Max(0, n) : 0;
                // A present "text" wins over "html", even when it is blank.
                var body = ImportText.Str(m, "text") is { } plain ? ImportText.Clean(plain) : ImportText.FromHtml(ImportText.Str(m, "html"));
                // The problem is filed under the conversation's id, since the message may have
                // none.
                if (kind is null) { batch.Problems.Add(new("message", id, "A message whose kind is not visitor, agent or note was skipped.")); continue; }
                // Messages with neither text nor attachments are dropped without a problem.
                if (body.Length == 0 && attachments == 0) continue;
                result.Messages.Add(new ImportMessage
                {
                    ExternalId = ImportText.Id(ImportText.Prop(m, "id")), Kind = kind.Value,
                    AuthorId = ImportText.Id(ImportText.Prop(m, "authorId")), AuthorName = ImportText.Str(m, "authorName"),
                    At = ImportText.Time(ImportText.Prop(m, "at")) ?? result.CreatedAt ?? DateTime.UtcNow,
                    Text = ImportText.WithAttachments(body, attachments), AttachmentsSkipped = attachments,
                });
            }
            SortByTime(result.Messages);
            batch.Conversations.Add(result);
        }
        return batch;
    }

    /// <summary>
    /// Returns null, recording why, when the id is missing or the contact has no name, email or
    /// phone.
    /// </summary>
    private static ImportContact? OwnContact(JsonElement c, List<ImportProblem> problems)
    {
        var id = ImportText.Id(ImportText.Prop(c, "id"));
        if (id is null) { problems.Add(new("contact", null, "A contact without an id was skipped.")); return null; }
        var contact = ImportText.Contact(id, ImportText.Str(c, "name"), ImportText.Str(c, "email"), ImportText.Str(c, "phone"),
            ImportText.Str(c, "company"), ImportText.Str(c, "location"), ImportText.Str(c, "country"), problems);
        if (contact.HasIdentity) return contact;
        problems.Add(new("contact", id, "The contact has no name, email or phone and was skipped."));
        return null;
    }

    /// <summary>Intercom's authors: users, leads and contacts are the customer; admins, bots and teams the company.</summary>
    private static bool IsCustomer(JsonElement author) => ImportText.Str(author, "type") is "user" or "lead" or "contact";

    /// <summary>An Intercom export: "conversations" with source and conversation_parts, optionally "contacts".</summary>
    private static ImportBatch Intercom(JsonElement root)
    {
        var batch = new ImportBatch();
        foreach (var c in Array(ImportText.Prop(root, "contacts")))
        {
            var id = ImportText.Id(ImportText.Prop(c, "id"));
            if (id is null) { batch.Problems.Add(new("contact", null, "A contact without an id was skipped.")); continue; }
            var where = ImportText.Prop(c, "location");
            var contact = ImportText.Contact(id, ImportText.Str(c, "name"), ImportText.Str(c, "email"), ImportText.Str(c, "phone"),
                null, ImportText.Str(where, "city"), ImportText.Str(where, "country"), batch.Problems);
            if (contact.HasIdentity) batch.Contacts.Add(contact);
            else batch.Problems.Add(new("contact", id, "The contact has no name, email or phone and was skipped."));
        }
        foreach (var conv in Array(ImportText.Prop(root, "conversations")))
        {
            var id = ImportText.Id(ImportText.Prop(conv, "id"));
            if (id is null) { batch.Problems.Add(new("conversation", null, "A conversation without an id was skipped.")); continue; }
            var source = ImportText.Prop(conv, "source");
            var author = ImportText.Prop(source, "author");
            var state = ImportText.Str(conv, "state");
            var result = new ImportConversation
            {
                ExternalId = id,
                // Intercom calls a closed conversation "closed"; the import reads that as resolved.
                OriginalStatus = state == "closed" ? "resolved" : state,
                CreatedAt = ImportText.Time(ImportText.Prop(conv, "created_at")),
                Subject = ImportText.FromHtml(ImportText.Str(conv, "title") ?? ImportText.Str(source, "subject")) is { Length: > 0 } s ? s : null,
            };
            // A customer-authored opening message names the contact. Its problems go to a
            // throwaway list, so they never reach the report.
            if (IsCustomer(author) && ImportText.Id(ImportText.Prop(author, "id")) is { } authorId)
            {
                result.ContactExternalId = authorId;
                var contact = ImportText.Contact(authorId, ImportText.Str(author, "name"), ImportText.Str(author, "email"),
                    null, null, null, null, new List<ImportProblem>());
                // The contact id is kept even when the author has too little to form a contact.
                if (contact.HasIdentity) result.Contact = contact;
            }
            else
            {
                // Otherwise the first contact with an id in contacts.contacts is used.
                result.ContactExternalId = Array(ImportText.Prop(ImportText.Prop(conv, "contacts"), "contacts"))
                    .Select(x => ImportText.Id(ImportText.Prop(x, "id"))).FirstOrDefault(x => x is not null);
            }
            foreach (var t in Array(ImportText.Prop(ImportText.Prop(conv, "tags"), "tags")))
                ImportText.AddLabel(result.Labels, ImportText.Str(t, "name"));

            void Add(JsonElement part, string? messageId, bool note)
            {
                var who = ImportText.Prop(part, "author");
                // Attachments are counted, not imported.
                var attachments = ImportText.Prop(part, "attachments") is { ValueKind: JsonValueKind.Array } a ? a.GetArrayLength() : 0;
                var body = ImportText.FromHtml(ImportText.Str(part, "body"));
                if (body.Length == 0 && attachments == 0) return;
                result.Messages.Add(new ImportMessage
                {
                    ExternalId = messageId,
                    Kind = note ? ImportMessageKind.Note : IsCustomer(who) ? ImportMessageKind.Visitor : ImportMessageKind.Agent,
                    AuthorId = ImportText.Id(ImportText.Prop(who, "id")),
                    AuthorName = ImportText.Str(who, "name") ?? ImportText.Str(who, "email"),
                    At = ImportText.Time(ImportText.Prop(part, "created_at")) ?? result.CreatedAt ?? DateTime.UtcNow,
                    Text = ImportText.WithAttachments(body, attachments), AttachmentsSkipped = attachments,
                });
            }
            // The opening message has no id of its own; it is known by the conversation's.
            if (source.ValueKind == JsonValueKind.Object) Add(source, "source:" + id, false);
            var parts = ImportText.Prop(conv, "conversation_parts");
            // conversation_parts may be a bare array or an object wrapping one.
            foreach (var part in Array(parts.ValueKind == JsonValueKind.Array ? parts : ImportText.Prop(parts, "conversation_parts")))
            {
                // Assignments, opens, closes and the like carry no conversation text.
                var type = ImportText.Str(part, "part_type");
                if (type is "comment" or "note") Add(part, ImportText.Id(ImportText.Prop(part, "id")), type == "note");
                // Each close part overwrites ClosedAt, so the last one in the file wins.
                if (type == "close") result.ClosedAt = ImportText.Time(ImportText.Prop(part, "created_at"));
            }
            SortByTime(result.Messages);
            batch.Conversations.Add(result);
        }
        return batch;
    }
}
