/*
 * Loads up to 100 webhook outbox entries through the injected API client, passing the status
 * filter only when it is not blank, and lets the user retry one entry or purge entries by status.
 * Retry and purge share the busy flag so only one runs at a time, and each reloads the list when
 * it is done. Any exception's message goes into the error field.
 */
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;

namespace SelriTo.Dashboard.Pages;

public partial class Webhooks : ComponentBase
{
    [Inject] private ApiClient Api { get; set; } = null!;

    private ApiClient.WebhookOutboxResponse? _data;
    private string _statusFilter = "";
    private string? _error;
    private bool _busy;

    protected override async Task OnInitializedAsync() => await Reload();

    private async Task Reload()
    {
        _error = null;
        // Clearing the data first means a failed load shows no old rows.
        _data = null;
        try
        {
            _data = await Api.GetWebhookOutboxAsync(
                string.IsNullOrWhiteSpace(_statusFilter) ? null : _statusFilter,
                100);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private async Task RetryAsync(long id)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await Api.RetryWebhookAsync(id);
            await Reload();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
            // Re-renders once the busy flag is cleared, even after a failure.
            StateHasChanged();
        }
    }

    private async Task PurgeAsync(string status)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await Api.PurgeWebhooksAsync(status);
            await Reload();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
            StateHasChanged();
        }
    }
}
