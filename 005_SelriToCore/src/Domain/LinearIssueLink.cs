/*
 * Entity linking one conversation, by SessionId, to an external issue, storing the issue's id,
 * identifier, title, URL and state name and type.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("LinearIssueLink")]
public class LinearIssueLink
{
    [Key] public int LinkId { get; set; }
    public int SessionId { get; set; }
    /// <summary>
    /// IssueId allows 64 characters, while Identifier allows only 30.
    /// </summary>
    [MaxLength(64)] public string IssueId { get; set; } = "";
    [MaxLength(30)] public string Identifier { get; set; } = "";
    [MaxLength(300)] public string Title { get; set; } = "";
    [MaxLength(500)] public string? Url { get; set; }
    [MaxLength(80)] public string? StateName { get; set; }
    [MaxLength(30)] public string? StateType { get; set; }
    /// <summary>
    /// Set explicitly to false on new links.
    /// </summary>
    public bool Created { get; set; } = false;
    [MaxLength(50)] public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
