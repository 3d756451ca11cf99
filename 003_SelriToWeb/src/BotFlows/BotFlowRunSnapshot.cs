using SelriTo.Core.BotFlows;

namespace SelriTo.Web.BotFlows;

/// <summary>
/// Role and Content are unchecked strings; At keeps whatever DateTimeKind the caller supplies.
/// </summary>
public sealed record BotFlowTranscriptLine(string Role, string Content, DateTime At);

/// <summary>
/// Immutable snapshot of a bot-flow run: its status, the conversation
/// transcript so far, the handoff data and any notes.
/// </summary>
public sealed record BotFlowRunSnapshot(
	int FlowId,
	int Version,
	string Status,
	IReadOnlyList<BotFlowTranscriptLine> Transcript,
	BotFlowHandoffData Handoff,
	IReadOnlyList<string> Notes);
