/*
 * Entity for one log line: an optional place of up to 100 characters, unbounded Location text and
 * a UTC timestamp set at construction.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("LogMessage")]
public class LogMessage
{
    [Key] public int LogMessageId { get; set; }
    [MaxLength(100)] public string? Place { get; set; }
    public string? Location { get; set; }
    public DateTime MsgTime { get; set; } = DateTime.UtcNow;
}
