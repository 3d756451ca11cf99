/*
 * Init-only result object for one visitor turn: flow and version, status, an optional waiting
 * action id, optional department, email and name, plus message and visited lists.
 */
using SelriTo.Core.BotFlows;

namespace SelriTo.Web.BotFlows;

/// <summary>The engine's result for one visitor turn.</summary>
public sealed class BotFlowTurn
{
	public int FlowId { get; init; }

	public int Version { get; init; }

	public string BotName { get; init; }

	/// <summary>
	/// A turn built without a status reports "running".
	/// </summary>
	public string Status { get; init; } = "running";

	public int? WaitingActionId { get; init; }

	public string? DepartmentName { get; init; }
	public string? Email { get; init; }
	public string? Name { get; init; }

	/// <summary>
	/// Both lists start empty rather than null, so callers can iterate or append without null
	/// checks.
	/// </summary>
	public List<BotFlowMessage> Messages { get; init; } = [];

	public List<string> Visited { get; init; } = [];
}
