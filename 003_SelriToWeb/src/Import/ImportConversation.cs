using SelriTo.Core.Domain;

namespace SelriTo.Web.Import;

/// <summary>One conversation ready to be imported: the contact it belongs to, its history, and where it came from. Everything specific to one source lives in the mapper, so the same shape can come from either tool.</summary>
public sealed class ImportConversation
{
    /// <summary>The conversation's own identifier in the source application. With the source's identifier it is what stops a re-read from importing the same conversation again.</summary>
    public string ExternalId { get; set; } = string.Empty;

    /// <summary>The contact the conversation belongs to, cross-referenced to <see cref="Contact"/> by the contact's external identifier.</summary>
    public string? ContactExternalId { get; set; }

    /// <summary>The contact the conversation belongs to on its own, so a source that keeps a contact per conversation imports one contact per conversation rather than one for everyone.</summary>
    public ImportContact? Contact { get; set; }

    /// <summary>The agents' own labels, free text.</summary>
    public List<string> Labels { get; } = new();

    /// <summary>The subject, to become the first note on the conversation so its original context reads clearly.</summary>
    public string? Subject { get; set; }

    /// <summary>The messages, newest last.</summary>
    public List<ImportMessage> Messages { get; } = new();

    /// <summary>When the conversation was opened.</summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>When it was closed, when the source recorded it.</summary>
    public DateTime? ClosedAt { get; set; }

    /// <summary>The status as the source calls it, kept as a note so a closed conversation is not lost behind an open one.</summary>
    public string? OriginalStatus { get; set; }
}
