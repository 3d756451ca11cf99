using SelriTo.Core.AI;

namespace SelriTo.Web.Services.Ai;

/// <summary>One parameter an action asks of the model, as stored and as the wire sees it.</summary>
public sealed class AiActionParam
{
	public string Name { get; set; } = "";
	/// <summary>
	/// The default type string is what a parameter is when no type is set.
	/// </summary>
	public string Type { get; set; } = AiActionTypes.String;
	public string? Description { get; set; }
	public bool Required { get; set; }

	/// <summary>
	/// True when the value is personal or financial - it identifies the visitor or
	/// commits money (#146).
	/// </summary>
	public bool Sensitive { get; set; }

	/// <summary>
	/// Values is used by the enum type, as the one set the model must pick from.
	/// </summary>
	public List<string>? Values { get; set; }
	public int? MaxLength { get; set; }
	/// <summary>
	/// Min and Max are doubles and may be null, meaning no bound on that side.
	/// </summary>
	public double? Min { get; set; }
	public double? Max { get; set; }
}
