namespace SelriTo.Web.Services.Ai;

/// <summary>
/// The kinds of value an action can ask the model for in <c>parameters</c>. The model
/// chooses among these by name - like the action itself, it never decides what
/// <c>validate</c> does or which path it hits.
/// </summary>
public static class AiActionTypes
{
	public const string String = "string";
	public const string Number = "number";
	public const string Email = "email";

	/// <summary>A fixed set - the model must hand back one of <see cref="AiActionParam.Values"/>.</summary>
	public const string Enum = "enum";

	/// <summary>
	/// All lists every allowed type name, so a new constant must be added here too, or it will not
	/// be listed.
	/// </summary>
	public static readonly string[] All = [String, Number, Email, Enum];
}
