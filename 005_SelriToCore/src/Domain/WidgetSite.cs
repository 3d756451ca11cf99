/*
 * Describes one embeddable widget site and its appearance and behaviour settings. Data-annotation
 * attributes map the class to the WidgetSite table, make SiteId the key and cap the length of each
 * string column. Nullable settings allow a stored null that is distinct from an explicit value.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("WidgetSite")]
public class WidgetSite
{
    [Key] public int SiteId { get; set; }
    [MaxLength(50)] public string SiteKey { get; set; } = "";
    [MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(4000)] public string? AllowedOrigins { get; set; }
    public int? DepartmentId { get; set; }
    public int? TeamId { get; set; }
    /// <summary>
    /// Seven characters is exactly the length of a #rrggbb colour, the form
    /// HelpCenterRules.IsValidColor accepts.
    /// </summary>
    [MaxLength(7)] public string? PrimaryColor { get; set; }
    [MaxLength(60)] public string? Title { get; set; }
    [MaxLength(200)] public string? Greeting { get; set; }
    [MaxLength(500)] public string? OfflineMessage { get; set; }
    [MaxLength(20)] public string? Position { get; set; }
    [MaxLength(10)] public string? Locale { get; set; }
    public bool? RequireEmail { get; set; }
    public bool? ShowDepartment { get; set; }
    public bool? PreChatFields { get; set; }
    public bool? ShowPoweredBy { get; set; }
    public bool? BotFlow { get; set; }
    /// <summary>
    /// Both timestamps take the construction time in UTC; no code in this class changes UpdatedAt
    /// after that.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
