/*
 * Entity for one named setting of up to 100 characters, with unbounded optional data and no [Key]
 * attribute.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("Setting")]
public class Setting
{
    [MaxLength(100)] public string SettingName { get; set; } = "";
    public string? SettingData { get; set; }
}
