namespace SelriTo.Web.Services;

/// <summary>
/// An agent's view level over everything but their own conversations.
/// None = no simulation set (the full >=manager view, the pre-simulation
/// behaviour); the rest restrict VIEW only — consult/take/full still run the
/// normal per-conversation gate, see ReportAccessService.
/// </summary>
public enum ConversationAccess { None, ReadOnly, Consult, Full }
