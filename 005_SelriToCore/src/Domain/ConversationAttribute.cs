/*
 * Entity holding one key-value attribute for a session, with a text value of up to 500 characters
 * and an optional numeric form.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ConversationAttribute")]
public class ConversationAttribute
{
    [Key] public int ConversationAttributeId { get; set; }
    public int SessionId { get; set; }
    [MaxLength(40)] public string AttrKey { get; set; } = "";
    [MaxLength(500)] public string Value { get; set; } = "";
    public double? NumValue { get; set; }
}
