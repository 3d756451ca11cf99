/*
 * Entity for a note on a company, with an author id and optional name, a body of up to 4000
 * characters and a creation time; the company id is nullable.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("CompanyNote")]
public class CompanyNote
{
    [Key] public int NoteId { get; set; }
    public int? CompanyId { get; set; }
    [MaxLength(50)] public string AuthorId { get; set; } = "";
    [MaxLength(50)] public string? AuthorName { get; set; }
    [MaxLength(4000)] public string Body { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
