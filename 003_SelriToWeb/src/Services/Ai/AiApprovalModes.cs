namespace SelriTo.Web.Services.Ai;

/// <summary>
/// How an action asks before it runs - and who is asked (#136).
/// </summary>
public static class AiApprovalModes
{
	public const string None = "none";
	public const string Agent = "agent";
	public const string Visitor = "visitor";

	/// <summary>
	/// Names are compared case-sensitively, and null is invalid.
	/// </summary>
	public static bool IsValid(string? mode) => mode is None or Agent or Visitor;
}
