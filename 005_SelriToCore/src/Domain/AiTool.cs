/*
 * Entity defining a configurable AI tool. It holds a name, description and parameter schema, a
 * method string and URL template with optional headers JSON, optional params JSON and response
 * fields, and creation and update times.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AiTool")]
public class AiTool
{
    [Key] public int AiToolId { get; set; }
    [MaxLength(64)] public string Name { get; set; } = "";
    [MaxLength(1000)] public string Description { get; set; } = "";
    public string ParametersSchema { get; set; } = "";
    [MaxLength(10)] public string Method { get; set; } = "";
    [MaxLength(1000)] public string UrlTemplate { get; set; } = "";
    public string? HeadersJson { get; set; }
    /// <summary>
    /// A new tool starts with a 10 second timeout, enabled, approval mode "none", IsWrite false and
    /// 200 calls per day until these are changed.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 10;
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? ParamsJson { get; set; }
    [MaxLength(2000)] public string? ResponseFields { get; set; }
    [MaxLength(10)] public string ApprovalMode { get; set; } = "none";
    public bool IsWrite { get; set; } = false;
    public int MaxCallsPerDay { get; set; } = 200;
}
