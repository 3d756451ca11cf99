/*
 * Entity for one import run from an external source, holding its status, phase, a Cursor position,
 * timestamps and running counters for what was created, matched, imported, already imported or
 * failed. ImportItemError and ImportedRecord rows point back to it through ImportJobId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ImportJob")]
public class ImportJob
{
    [Key] public int ImportJobId { get; set; }
    [MaxLength(40)] public string Source { get; set; } = "";
    [MaxLength(200)] public string SourceKey { get; set; } = "";
    [MaxLength(200)] public string? Label { get; set; }
    [MaxLength(300)] public string? BaseUrl { get; set; }
    public int? AccountId { get; set; }
    [MaxLength(20)] public string Status { get; set; } = "";
    [MaxLength(20)] public string? Phase { get; set; }
    /// <summary>
    /// An int that starts at 0 on a new job, like every counter below.
    /// </summary>
    public int Cursor { get; set; }
    [MaxLength(50)] public string CreatedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// StartedAt and FinishedAt stay null until assigned, while CreatedAt and UpdatedAt are set at
    /// construction.
    /// </summary>
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public int ContactsCreated { get; set; }
    public int ContactsMatched { get; set; }
    public int ConversationsImported { get; set; }
    public int MessagesImported { get; set; }
    public int NotesImported { get; set; }
    public int LabelsCreated { get; set; }
    public int CannedCreated { get; set; }
    public int AlreadyImported { get; set; }
    public int Failed { get; set; }
    /// <summary>
    /// PreviewJson and Payload have no length cap, while LastError is capped at 1000 characters.
    /// </summary>
    public string? PreviewJson { get; set; }
    public string? Payload { get; set; }
    [MaxLength(1000)] public string? LastError { get; set; }
}
