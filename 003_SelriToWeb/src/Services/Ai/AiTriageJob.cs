/*
 * Immutable records for a session's triage request and the status it yields.
 */
using SelriTo.Core.AI;

namespace SelriTo.Web.Services.Ai;

/// <summary>
/// MessageText, Actor and RuleName default to null when not supplied.
/// </summary>
public sealed record AiTriageJob(int SessionId, string Trigger, AiTriageSettings Settings, string? MessageText = null, string? Actor = null, string? RuleName = null);

public sealed record AiTriageOutcome(string Status, string? Detail = null);
