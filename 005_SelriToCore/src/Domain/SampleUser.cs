/*
 * Entity for a user in the SampleUsers table, with a login, nickname, email, an integer IsAdmin
 * flag, optional TOTP settings and a password field of up to 255 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("SampleUsers")]
public class SampleUser
{
    [Key] public int UserId { get; set; }
    [MaxLength(50)] public string LoginName { get; set; } = "";
    [MaxLength(100)] public string? NickName { get; set; }
    [MaxLength(254)] public string? Email { get; set; }
    public int IsAdmin { get; set; }
    [MaxLength(64)] public string? TotpSecret { get; set; }
    /// <summary>
    /// TOTP starts disabled.
    /// </summary>
    public bool TotpEnabled { get; set; } = false;
    [MaxLength(255)] public string Password { get; set; } = "";
}
