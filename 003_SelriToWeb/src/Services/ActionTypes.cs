/*
 * Two immutable records hold the inputs for running an action and the result it reports.
 */
using Microsoft.AspNetCore.Http;

namespace SelriTo.Web.Services
{
    /// <summary>
    /// Actor, ActorName and Http must always be given, though the last two may be null; the rule
    /// and message fields default to unset.
    /// </summary>
    public sealed record ActionRunOptions(
        string Actor,
        string? ActorName,
        HttpContext? Http,
        bool IsRule = false,
        string? RuleName = null,
        int? RuleId = null,
        string? MessageText = null
    );

    /// <summary>
    /// Ok marks success and Detail may be null.
    /// </summary>
    public sealed record ActionOutcome(
        string Type,
        bool Ok,
        string? Detail
    );
}
