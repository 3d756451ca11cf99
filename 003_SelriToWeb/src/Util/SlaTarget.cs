namespace SelriTo.Web.Util;

/// <summary>One SLA obligation of a conversation: its kind, budget, clock start, due time, when it was met, and its standing.</summary>
public sealed record SlaTarget(string Kind, int Minutes, DateTime StartUtc, DateTime? DueUtc, DateTime? MetAtUtc, SlaState State);

/// <summary>A budget read against a schedule: the standing, the deadline (null when out of reach) and the business minutes left.</summary>
public sealed record SlaEvaluation(SlaState State, DateTime? DeadlineUtc, int RemainingMinutes);
