/*
 * Entity for the Rule table, with only its integer key RuleId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("Rule")]
public class Rule
{
    [Key] public int RuleId { get; set; }
}
