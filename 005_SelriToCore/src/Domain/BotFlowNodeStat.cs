/*
 * Entity counting, for each flow, version and node id, how often the node was reached and how
 * often it continued.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("BotFlowNodeStat")]
public class BotFlowNodeStat
{
    [Key] public int BotFlowNodeStatId { get; set; }
    public int BotFlowId { get; set; }
    public int Version { get; set; }
    [MaxLength(40)] public string NodeId { get; set; } = "";
    public int Reached { get; set; }
    public int Continued { get; set; }
}
