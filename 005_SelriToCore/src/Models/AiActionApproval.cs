namespace SelriTo.Core.Models;

/// <summary>Who must approve an AI action before it runs (stored on the tool as
/// <c>ApprovalMode</c>; the Web's <c>AiApprovalModes</c> validates the full set).</summary>
public static class AiActionApproval
{
    /// <summary>Runs without asking.</summary>
    public const string None = "none";

    /// <summary>Parked until an agent approves it.</summary>
    public const string Agent = "agent";
}
