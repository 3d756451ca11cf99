using System.Text.Json;

namespace SelriTo.Web.Import;

/// <summary>One record that could not be taken as it was: its kind, its id in the source (when it had one) and why.</summary>
public sealed record ImportProblem(string Kind, string? ExternalId, string Message);

/// <summary>One page of a Chatwoot list and, when the API said, how many there are in all.</summary>
public sealed record ChatwootPage(IReadOnlyList<JsonElement> Items, int? Total);

/// <summary>A contact as read from a source, already cleaned.</summary>
public sealed class ImportContact
{
    public string ExternalId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? EmailNormalized { get; set; }
    public string? Phone { get; set; }
    public string? Company { get; set; }
    public string? Location { get; set; }
    public string? Country { get; set; }

    /// <summary>Something to know the person by: a name, an email address or a phone number.</summary>
    public bool HasIdentity =>
        !string.IsNullOrWhiteSpace(Name) || !string.IsNullOrWhiteSpace(Email) || !string.IsNullOrWhiteSpace(Phone);
}

/// <summary>One message of an imported conversation.</summary>
public sealed class ImportMessage
{
    public string? ExternalId { get; set; }
    public ImportMessageKind Kind { get; set; }
    public string? AuthorId { get; set; }
    public string? AuthorName { get; set; }
    public DateTime At { get; set; }
    public string Text { get; set; } = string.Empty;
    /// <summary>Attachments the source had on this message, which are not copied.</summary>
    public int AttachmentsSkipped { get; set; }
}

/// <summary>A label of the source's catalogue.</summary>
public sealed class ImportLabel
{
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = "#64748b";
    public string? Description { get; set; }
}

/// <summary>A canned response of the source.</summary>
public sealed class ImportCanned
{
    public string ExternalId { get; set; } = string.Empty;
    public string? Shortcut { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
}

/// <summary>Everything one export file holds, mapped, with what could not be read.</summary>
public sealed class ImportBatch
{
    public List<ImportContact> Contacts { get; } = new();
    public List<ImportConversation> Conversations { get; } = new();
    public List<ImportLabel> Labels { get; } = new();
    public List<ImportCanned> Canned { get; } = new();
    public List<ImportProblem> Problems { get; } = new();
}

/// <summary>
/// An import job's life: draft (previewed) → queued → running → completed, failed, cancelled or
/// interrupted (the server restarted under a Chatwoot job, whose token is not kept).
/// </summary>
public static class ImportJobStatus
{
    /// <summary>Queued or running: held by the runner, or to be recovered by it.</summary>
    public static bool IsActive(string? status) => status is "queued" or "running";

    /// <summary>A previewed job, or one that stopped before the end and can be carried on.</summary>
    public static bool IsStartable(string? status) => status is "draft" or "failed" or "cancelled" or "interrupted";
}
