/*
 * Entity with a single UserId column of up to 50 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("User")]
public class User
{
    [MaxLength(50)] public string UserId { get; set; } = "";
}
