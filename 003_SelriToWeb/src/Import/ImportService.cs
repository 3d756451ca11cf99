using System.Text.Json;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;

namespace SelriTo.Web.Import;

/// <summary>
/// Previews a source into a draft job, and applies mapped records to this install. Every record
/// is written together with its mapping (source key, kind, external id), so running the same
/// source again skips what is already here and nothing is imported twice.
/// </summary>
public sealed class ImportService
{
    /// <summary>Error rows kept per job; the rest only count.</summary>
    public const int MaxErrorsPerJob = 1000;
    /// <summary>Problems shown in a preview.</summary>
    public const int MaxPreviewProblems = 20;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IImportRepository _imports;
    private readonly IContactRepository _contacts;
    private readonly IConversationRepository _conversations;

    public ImportService(IImportRepository imports, IContactRepository contacts, IConversationRepository conversations)
    {
        _imports = imports;
        _contacts = contacts;
        _conversations = conversations;
    }

    private static string Clamp(string? value, int max) => value is null ? "" : value.Length <= max ? value : value[..max];
    private static string? ClampOrNull(string? value, int max) => value is null ? null : Clamp(value, max);

    // ===== previews =====

    /// <summary>
    /// Checks the token against the account and counts what there is, reading only the first page
    /// of each list. Nothing is imported; the job is left as a draft to be started with the token.
    /// </summary>
    public async Task<ImportJob> CreateChatwootDraftAsync(ChatwootClient client, ChatwootConnection connection, string actor, CancellationToken ct)
    {
        await client.VerifyAccessAsync(ct);
        var labels = await client.GetLabelsAsync(ct);
        var canned = await client.GetCannedResponsesAsync(ct);
        var contacts = await client.GetContactsPageAsync(1, ct);
        var conversations = await client.GetConversationsPageAsync(1, ct);

        var problems = new List<ImportProblem>();
        var preview = new ImportPreview
        {
            SourceName = "Chatwoot " + connection.Label,
            Source = "chatwoot",
            Contacts = contacts.Total ?? contacts.Items.Count,
            Conversations = conversations.Total ?? conversations.Items.Count,
            Labels = labels.Count(l => ChatwootMapper.Label(l, problems) is not null),
            CannedResponses = canned.Count(c => ChatwootMapper.Canned(c, problems) is not null),
        };
        // Conversations of the first page that an earlier import already brought in.
        var ids = conversations.Items.Select(c => ImportText.Id(ImportText.Prop(c, "id"))).OfType<string>().ToList();
        preview.AlreadyImported = (await _imports.GetMappingsAsync(connection.SourceKey, "conversation", ids, ct)).Count;
        preview.Notes.Add("Messages are counted while the import runs; attachments are not copied, each leaves a note in its message.");
        Problems(preview, problems);

        return await _imports.CreateJobAsync(new ImportJob
        {
            Source = "chatwoot",
            SourceKey = connection.SourceKey,
            Label = Clamp(connection.Label, 200),
            BaseUrl = connection.BaseUri.AbsoluteUri.TrimEnd('/'),
            AccountId = connection.AccountId,
            Status = "draft",
            CreatedBy = Clamp(actor, 50),
            PreviewJson = JsonSerializer.Serialize(preview, Json),
        }, ct);
    }

    /// <summary>A parsed export file as a draft job. The file's text is kept with the job until it has run.</summary>
    public async Task<ImportJob> CreateFileDraftAsync(ImportFileResult parsed, string fileName, string content, string actor, CancellationToken ct)
    {
        var batch = parsed.Batch;
        var preview = new ImportPreview
        {
            SourceName = parsed.SourceName,
            Source = parsed.Source,
            Contacts = batch.Contacts.Count,
            Conversations = batch.Conversations.Count,
            Messages = batch.Conversations.Sum(c => c.Messages.Count),
            Labels = batch.Labels.Count,
            CannedResponses = batch.Canned.Count,
        };
        preview.AlreadyImported =
            (await _imports.GetMappingsAsync(parsed.SourceKey, "contact", batch.Contacts.Select(c => c.ExternalId).ToList(), ct)).Count
            + (await _imports.GetMappingsAsync(parsed.SourceKey, "conversation", batch.Conversations.Select(c => c.ExternalId).ToList(), ct)).Count;
        if (batch.Conversations.Any(c => c.Messages.Any(m => m.AttachmentsSkipped > 0)))
            preview.Notes.Add("Attachments are not copied; each leaves a note in its message.");
        Problems(preview, batch.Problems);

        return await _imports.CreateJobAsync(new ImportJob
        {
            Source = parsed.Source,
            SourceKey = Clamp(parsed.SourceKey, 200),
            Label = Clamp(parsed.SourceName, 200),
            Status = "draft",
            CreatedBy = Clamp(actor, 50),
            PreviewJson = JsonSerializer.Serialize(preview, Json),
            Payload = content,
        }, ct);
    }

    private static void Problems(ImportPreview preview, List<ImportProblem> problems)
    {
        preview.ProblemCount = problems.Count;
        preview.Problems = problems.Take(MaxPreviewProblems).ToList();
    }

    // ===== applying =====

    /// <summary>
    /// Keeps a problem against the job. <paramref name="nonFatal"/>: the record was skipped and the
    /// run goes on, counted in Failed; otherwise a loss inside a record that was still imported.
    /// </summary>
    public async Task RecordErrorAsync(ImportJob job, string kind, string? externalId, string message, CancellationToken ct, bool nonFatal)
    {
        if (nonFatal) job.Failed++;
        await _imports.AddErrorAsync(new ImportItemError
        {
            ImportJobId = job.ImportJobId,
            Kind = Clamp(kind, 20),
            ExternalId = ClampOrNull(externalId, 100),
            Message = Clamp(message, 500),
            At = DateTime.UtcNow,
        }, MaxErrorsPerJob, ct);
    }

    private ImportedRecord Mapping(ImportJob job, string kind, string externalId) => new()
    {
        SourceKey = job.SourceKey, Kind = kind, ExternalId = externalId, ImportJobId = job.ImportJobId, ImportedAt = DateTime.UtcNow,
    };

    /// <summary>True when the record is mapped already; what another job brought in counts as already imported.</summary>
    private async Task<bool> MappedAsync(ImportJob job, string kind, string externalId, CancellationToken ct)
    {
        var existing = await _imports.GetMappingAsync(job.SourceKey, kind, externalId, ct);
        if (existing is not null && existing.ImportJobId != job.ImportJobId) job.AlreadyImported++;
        return existing is not null;
    }

    /// <summary>A label of the source: mapped onto a label of the same name here, or created.</summary>
    public async Task ApplyLabelAsync(ImportJob job, ImportLabel label, CancellationToken ct)
    {
        if (await MappedAsync(job, "label", label.ExternalId, ct)) return;
        var same = (await _conversations.GetLabelsAsync(ct))
            .FirstOrDefault(l => string.Equals(l.Name, label.Name, StringComparison.OrdinalIgnoreCase));
        if (same is not null)
        {
            var mapping = Mapping(job, "label", label.ExternalId);
            mapping.LocalId = same.LabelId;
            await _imports.TryAddMappingAsync(mapping, ct);
            return;
        }
        var created = await _imports.CreateLabelAsync(new ConversationLabel
        {
            Name = label.Name, Color = label.Color, Description = label.Description, CreatedAt = DateTime.UtcNow,
        }, Mapping(job, "label", label.ExternalId), ct);
        if (created is not null) job.LabelsCreated++;
    }

    /// <summary>A canned response of the source, shared with every agent.</summary>
    public async Task ApplyCannedAsync(ImportJob job, ImportCanned canned, CancellationToken ct)
    {
        if (await MappedAsync(job, "canned", canned.ExternalId, ct)) return;
        var created = await _imports.CreateCannedResponseAsync(new CannedResponse
        {
            Title = Clamp(canned.Title, 120), Body = canned.Body, Shortcut = ClampOrNull(canned.Shortcut, 40),
        }, Mapping(job, "canned", canned.ExternalId), ct);
        if (created is not null) job.CannedCreated++;
    }

    /// <summary>A contact of the source, counted as created or matched.</summary>
    public async Task ApplyContactAsync(ImportJob job, ImportContact contact, CancellationToken ct)
    {
        if (await MappedAsync(job, "contact", contact.ExternalId, ct)) return;
        await MatchOrCreateContactAsync(job, contact, ct);
    }

    /// <summary>
    /// The local contact for a source contact: its mapping, else <see cref="MatchOrCreateContactAsync"/>.
    /// </summary>
    private async Task<Contact?> ResolveContactAsync(ImportJob job, ImportContact contact, CancellationToken ct)
    {
        if (await _imports.GetMappingAsync(job.SourceKey, "contact", contact.ExternalId, ct) is { } mapped)
            return await _contacts.GetAsync(mapped.LocalId, ct);
        return await MatchOrCreateContactAsync(job, contact, ct);
    }

    /// <summary>
    /// A source contact with no mapping yet: an existing contact with the same email address
    /// (matched, not changed), else a new one.
    /// </summary>
    private async Task<Contact?> MatchOrCreateContactAsync(ImportJob job, ImportContact contact, CancellationToken ct)
    {
        if (contact.EmailNormalized is { } email && await _contacts.GetByEmailAsync(email, ct) is { } existing)
        {
            var mapping = Mapping(job, "contact", contact.ExternalId);
            mapping.LocalId = existing.ContactId;
            if (await _imports.TryAddMappingAsync(mapping, ct)) job.ContactsMatched++;
            return existing;
        }

        var now = DateTime.UtcNow;
        var created = await _imports.CreateContactAsync(new Contact
        {
            Name = Clamp(contact.Name ?? contact.Email ?? contact.Phone ?? "Imported contact", 100),
            Email = contact.Email, EmailNormalized = contact.EmailNormalized, Phone = contact.Phone,
            Company = contact.Company, Location = contact.Location, Country = contact.Country,
            CreatedAt = now, UpdatedAt = now,
        }, Mapping(job, "contact", contact.ExternalId), ct);
        if (created is not null)
        {
            job.ContactsCreated++;
            return created;
        }
        // Mapped meanwhile by another writer: use that.
        return await _imports.GetMappingAsync(job.SourceKey, "contact", contact.ExternalId, ct) is { } won
            ? await _contacts.GetAsync(won.LocalId, ct) : null;
    }

    /// <summary>
    /// One conversation with its messages and notes, linked to its contact. The source's subject
    /// and status become the first note, so the original context reads clearly.
    /// </summary>
    public async Task ApplyConversationAsync(ImportJob job, ImportConversation conversation, string sourceName, CancellationToken ct)
    {
        if (await MappedAsync(job, "conversation", conversation.ExternalId, ct)) return;

        Contact? contact = null;
        if (conversation.Contact is not null)
            contact = await ResolveContactAsync(job, conversation.Contact, ct);
        else if (conversation.ContactExternalId is { } contactId
                 && await _imports.GetMappingAsync(job.SourceKey, "contact", contactId, ct) is { } mapped)
            contact = await _contacts.GetAsync(mapped.LocalId, ct);

        var messages = conversation.Messages;
        var begin = conversation.CreatedAt ?? (messages.Count > 0 ? messages[0].At : DateTime.UtcNow);
        var last = messages.Count > 0 ? messages[^1].At : begin;
        var customerId = Clamp("import:" + (conversation.ContactExternalId ?? conversation.ExternalId), 100);
        var displayName = Clamp(contact?.Name ?? conversation.Contact?.Name ?? conversation.Contact?.Email ?? "Imported visitor", 100);
        var status = conversation.OriginalStatus?.ToLowerInvariant() switch
        {
            "resolved" or "closed" => "resolved",
            "pending" => "pending",
            _ => "open",
        };

        string? tags = null;
        foreach (var label in conversation.Labels)
        {
            var next = SessionTags.Apply(tags, "add", label);
            // Tags stop at the column's 500 characters; the rest are left off.
            if (next is not null && next.Length <= 500) tags = next;
        }

        var session = new SupportSession
        {
            CustomerId = customerId,
            DisplayName = displayName,
            // Marks the session as imported history, so it is not posted on as a new conversation.
            Platform = "Imported",
            Email = ClampOrNull(contact?.Email ?? conversation.Contact?.Email, 254),
            ContactId = contact?.ContactId,
            BeginTime = begin,
            ActiveTime = last,
            Question = conversation.Subject,
            Status = status,
            ResolvedAt = status == "resolved" ? conversation.ClosedAt ?? last : null,
            FirstAgentReplyAt = messages.FirstOrDefault(m => m.Kind == ImportMessageKind.Agent)?.At,
            Tags = tags,
        };

        var rows = new List<SupportMessage>();
        var notes = new List<ConversationNote>
        {
            new()
            {
                AuthorId = "import",
                AuthorName = Clamp(sourceName, 50),
                Body = Clamp($"Imported from {sourceName} (conversation {conversation.ExternalId}"
                    + (conversation.OriginalStatus is { Length: > 0 } s ? ", status " + s : "") + ")."
                    + (conversation.Subject is { Length: > 0 } subject ? "\n" + subject : ""), ImportText.MaxNoteLength),
                CreatedAt = begin,
            },
        };
        foreach (var m in messages)
        {
            if (m.Kind == ImportMessageKind.Note)
            {
                notes.Add(new ConversationNote
                {
                    AuthorId = "import",
                    AuthorName = Clamp(m.AuthorName ?? sourceName, 50),
                    Body = Clamp(m.Text, ImportText.MaxNoteLength),
                    CreatedAt = m.At,
                });
                continue;
            }
            var visitor = m.Kind == ImportMessageKind.Visitor;
            rows.Add(new SupportMessage
            {
                MsgTime = m.At,
                MsgType = "N",
                // The visitor's messages carry the session's customer id, as live ones do; an agent
                // of the source is not an account here, so it is named under the import.
                SenderId = visitor ? customerId : Clamp("import:" + (m.AuthorId ?? "agent"), 100),
                Sender = Clamp(m.AuthorName ?? (visitor ? displayName : sourceName), 100),
                Text = m.Text,
                ExternalMessageId = m.ExternalId is null ? null : Clamp("import:" + m.ExternalId, 200),
            });
        }

        var created = await _imports.CreateConversationAsync(session, rows, notes, Mapping(job, "conversation", conversation.ExternalId), ct);
        if (created is null) return;
        job.ConversationsImported++;
        job.MessagesImported += rows.Count;
        job.NotesImported += notes.Count;
    }
}
