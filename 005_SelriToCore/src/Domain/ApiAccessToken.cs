/*
 * Entity for an API access token owned by a login name. It stores a hash and a short prefix, a
 * scope that defaults to "read", and creation, expiry, last-use and revocation data, plus an
 * optional password fingerprint.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ApiAccessToken")]
public class ApiAccessToken
{
    [Key] public int TokenId { get; set; }
    [MaxLength(50)] public string LoginName { get; set; } = "";
    [MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(64)] public string TokenHash { get; set; } = "";
    [MaxLength(16)] public string Prefix { get; set; } = "";
    [MaxLength(10)] public string Scope { get; set; } = "read";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    [MaxLength(64)] public string? LastUsedIp { get; set; }
    /// <summary>
    /// A null RevokedAt or ExpiresAt means no revocation or expiry time has been recorded.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
    [MaxLength(32)] public string? PasswordFingerprint { get; set; }
}
