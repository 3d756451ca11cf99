/*
 * Serves the AI tool-run queue over HTTP to signed-in users: it lists recent runs and lets a user
 * approve or reject one. Approve and reject both call ApproveAsync with a true or false decision,
 * and Answer turns the outcome into a status code. The list also reports whether a chatbot is
 * registered and can use tools. Approve also needs the AiAutomation paid feature.
 */
using System.Security.Claims;
using SelriTo.Core.AI;
using SelriTo.Core.Licensing;
using SelriTo.Web.Services.Ai;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Controllers;

[ApiController]
[Route("api/v1/ai/action-runs")]
[Authorize]
public class AiActionRunsController : ControllerBase
{
    private readonly AiToolService _tools;
    public AiActionRunsController(AiToolService tools) => _tools = tools;

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] string? status, CancellationToken ct)
    {
        // Empty, whitespace or "all" means no filter. Any other value is trimmed and lowercased,
        // so " Pending " becomes "pending".
        string? filter = string.IsNullOrWhiteSpace(status) || status == "all"
            ? null : status.Trim().ToLowerInvariant();

        var runs = await _tools.ListRunsAsync(filter, max: 100, ct);
        var chat = HttpContext.RequestServices.GetService<IChatbotService>();
        var cfg = HttpContext.RequestServices.GetService<ChatbotConfig>();
        // Needs a registered chatbot that supports tool calling. A missing ChatbotConfig counts as
        // tool calling being on.
        bool toolAware = chat is not null && (cfg?.ToolCalling ?? true) && chat.SupportsToolCalling;

        return Ok(new
        {
            actionsEnabled = _tools.ActionsEnabled,
            supported = chat is not null,
            toolAware,
            runs = runs.Select(Dto),
        });
    }

    [HttpPost("{id:int}/approve")]
    [RequiresFeature(PaidFeature.AiAutomation)]
    public async Task<IActionResult> Approve(int id, CancellationToken ct)
    {
        var outcome = await _tools.ApproveAsync(id, Actor(), true, ct);
        return Answer(outcome);
    }

    [HttpPost("{id:int}/reject")]
    public async Task<IActionResult> Reject(int id, CancellationToken ct)
    {
        var outcome = await _tools.ApproveAsync(id, Actor(), false, ct);
        return Answer(outcome);
    }

    private IActionResult Answer(AiActionOutcome outcome)
    {
        // The checks run in order: a missing run gives 404 before the lock is checked, and a lock
        // wins over an error message. An error with a run gives 409 and includes the run's current
        // state.
        if (outcome.Run is null) return NotFound(new { error = outcome.Error ?? "There is no such request." });
        if (outcome.Locked)
        {
            var gate = HttpContext.RequestServices.GetService<IFeatureGate>();
            var tier = gate?.CurrentTier ?? PlanTier.Free;
            return PaidFeatureResponse.Locked(PaidFeature.AiAutomation, tier);
        }
        if (outcome.Error is not null)
        {
            return Conflict(new { error = outcome.Error, run = Dto(outcome.Run) });
        }
        return Ok(Dto(outcome.Run));
    }

    /// <summary>
    /// Uses the NameIdentifier claim, then "sub", then the literal "agent".
    /// </summary>
    private string Actor()
        => User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)
           ?? User.FindFirstValue("sub") ?? "agent";

    /// <summary>
    /// Sends the redacted arguments to clients. List uses this shape too.
    /// </summary>
    internal static object Dto(SelriTo.Core.Domain.AiActionRun r) => new
    {
        id = r.AiActionRunId,
        toolId = r.AiToolId,
        toolName = r.ToolName,
        visitorName = r.VisitorName,
        visitorKey = r.VisitorKey,
        approval = r.ApprovalMode,
        status = r.Status,
        arguments = r.ArgumentsRedacted,
        result = r.ResultText,
        isError = r.IsError,
        createdAt = r.CreatedAt,
        expiresAt = r.ExpiresAt,
        decidedAt = r.DecidedAt,
        decidedBy = r.DecidedBy,
        delivered = r.Delivered,
    };
}
