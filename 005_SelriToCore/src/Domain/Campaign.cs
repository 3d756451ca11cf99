/*
 * Entity for a campaign message with an optional sender name, URL match and segment id. It has a
 * dwell time that defaults to 5 seconds, optional start and end times, and creator and timestamp
 * data. New campaigns start enabled, with the name capped at 120 characters and the message at
 * 1000.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("Campaign")]
public class Campaign
{
    [Key] public int CampaignId { get; set; }
    [MaxLength(120)] public string Name { get; set; } = "";
    [MaxLength(1000)] public string Message { get; set; } = "";
    [MaxLength(50)] public string? SenderName { get; set; }
    public bool Enabled { get; set; } = true;
    [MaxLength(400)] public string? UrlMatch { get; set; }
    public int? SegmentId { get; set; }
    public int DwellSeconds { get; set; } = 5;
    public DateTime? StartsAt { get; set; }
    public DateTime? EndsAt { get; set; }
    [MaxLength(50)] public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
