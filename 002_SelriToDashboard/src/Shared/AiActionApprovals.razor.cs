using System.Text.Json;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Shared;

/// <summary>
/// Waiting agent-mode AI actions, with Approve and Reject. Renders nothing when
/// there are none or the read fails, so it is safe to put on every page. When
/// the plan does not include AI actions, Approve stays disabled.
///
/// Polls on its own. The run is paused for days; if approving needed the page to
/// be open, the feature would be dead, and a tab left open over a weekend would
/// quietly time the run out.
///
/// Receptionist-mode calls never appear here: they ran the moment the model
/// asked, and only that absence of a row is what says so.
/// </summary>
public partial class AiActionApprovals : ComponentBase, IAsyncDisposable
{
    [Inject] private PlanService Plan { get; set; } = default!;
    [Inject] private CopilotApi Copilot { get; set; } = default!;

    /// <summary>How often to ask the server for waiting actions, in seconds.</summary>
    [Parameter] public int PollSeconds { get; set; } = 5;

    /// <summary>Raised after a decision, so the parent can refresh its own list.</summary>
    [Parameter] public EventCallback Decided { get; set; }

    /// <summary>Waiting agent-mode runs. Empty until the first read.</summary>
    private List<AiActionRunInfo> _runs = [];

    private bool _included = true;
    private bool _busy;
    private string? _message;
    private bool _messageOk;

    private readonly CancellationTokenSource _stop = new();

    protected override async Task OnInitializedAsync()
    {
        // Cached after the first read, so asking here costs nothing.
        await Plan.GetAsync();
        _included = Plan.IsIncluded("ai_actions");

        // The list comes first, the loop second. It never returns, so anything
        // awaited after it would never run.
        await RefreshAsync();

        // Fire and forget, stopped in DisposeAsync. Awaiting it would blank the page.
        _ = PollAsync();
    }

    private async Task PollAsync()
    {
        // Never polls faster than every 2 seconds, whatever PollSeconds says; 0 or a negative
        // value both become 2.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(2, PollSeconds)));
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                await RefreshAsync();

                // The timer resumes off the render context, so the re-render has to be dispatched
                // through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
            // Disposing. Nothing else to stop.
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Replaces the whole list each time, so a run decided elsewhere or expired disappears
            // on the next tick.
            var list = await Copilot.ActionRunsAsync("pending");
            // Receptionist runs already ran; only agent runs wait for a decision.
            _runs = list.Runs.Where(r => r.Mode == "agent").ToList();
        }
        catch
        {
            // A failed read shows nothing.
            _runs = [];
        }
    }

    private async Task DecideAsync(AiActionRunInfo run, bool approve)
    {
        _busy = true;
        _message = null;

        try
        {
            // Reject is reported as success whatever the server result is, since not running was
            // the point.
            var decided = approve
                ? await Copilot.ApproveActionRunAsync(run.Id)
                : await Copilot.RejectActionRunAsync(run.Id);

            // An approved tool that THREW can still resume cleanly: the model simply
            // gets a result that says it failed and it tells the visitor. Reporting
            // that as a plain success hides exactly the thing an operator is here to
            // watch, because the decision succeeded and the action did not.
            _messageOk = !approve || !decided.IsError;
            _message = approve
                ? decided.IsError
                    ? $"{run.ToolName} ran but failed: {decided.Result}"
                    : $"{run.ToolName} ran. The bot is telling the visitor the result."
                : $"{run.ToolName} was rejected and did not run. The bot is telling the visitor.";
        }
        catch (CopilotApiException e)
        {
            _messageOk = false;
            _message = e.Message;
        }
        finally
        {
            _busy = false;
        }

        // The decided run is dropped from the list at once here, without waiting for the next poll
        // tick.
        await RefreshAsync();
        // The parent's list goes too, so approving never leaves the two
        // disagreeing about waiting work.
        await Decided.InvokeAsync();
    }

    /// <summary>Renders the recorded inputs as readable "key: value" pairs.</summary>
    public static string FormatInputs(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "none";

        try
        {
            using var doc = JsonDocument.Parse(json);
            // Arrays and bare values are shown as their raw text.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return json;

            var parts = doc.RootElement.EnumerateObject()
                .Select(p => $"{p.Name}: {(p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText())}")
                .ToList();

            return parts.Count == 0 ? "none" : string.Join(", ", parts);
        }
        catch (JsonException)
        {
            // Input that is not valid JSON is shown as it was recorded rather than hidden.
            return json;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Cancelling ends the wait in PollAsync, which swallows the cancellation and disposes its
        // timer.
        _stop.Cancel();
        _stop.Dispose();
        return ValueTask.CompletedTask;
    }
}
