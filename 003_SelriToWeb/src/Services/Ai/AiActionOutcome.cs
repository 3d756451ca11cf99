using SelriTo.Core.Domain;

namespace SelriTo.Web.Services.Ai;

/// <summary>
/// The result of a decision on a parked action: the run as it now stands (null when there is no
/// such run for the caller), why the decision did not go through, and whether it was refused
/// because the actions feature is not licensed.
/// </summary>
public sealed record AiActionOutcome(AiActionRun? Run, string? Error, bool Locked);
