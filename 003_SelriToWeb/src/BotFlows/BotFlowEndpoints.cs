/*
 * Result records for bot flow saving and publishing, each carrying issues, an optional error and a
 * not-found flag.
 */
using SelriTo.Core.BotFlows;
using SelriTo.Core.Domain;

namespace SelriTo.Web.BotFlows;

public sealed record BotFlowSaveResult(BotFlow? Flow, IReadOnlyList<BotFlowIssue> Issues, string? Error = null, bool NotFound = false);
public sealed record BotFlowPublishResult(int? Version, IReadOnlyList<BotFlowIssue> Issues, string? Error = null, bool NotFound = false);
/// <summary>
/// Three counts per node, keyed by node id.
/// </summary>
public sealed record BotFlowNodeCount(string NodeId, int Reached, int Continued, int Dropped);
