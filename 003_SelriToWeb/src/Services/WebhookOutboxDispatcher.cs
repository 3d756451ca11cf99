using Microsoft.EntityFrameworkCore;
using SelriTo.Core.Domain;
using SelriTo.Infrastructure.Data;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>
/// Delivers the queued outbound webhooks (<see cref="WebhookOutbox"/> rows). It wakes when
/// <see cref="ChatApiNotificationService.WakeOutbox"/> is pulsed, or every 30 seconds, and sends each due
/// Pending row with the bytes and signatures stored on it. A refused target or a 4xx answer fails the row
/// at once; a network error, timeout, 429 or 5xx is retried on the <see cref="WebhookBackoff"/> schedule
/// until <see cref="WebhookBackoff.MaxAttempts"/> attempts, then the row is Failed.
/// </summary>
public sealed class WebhookOutboxDispatcher : BackgroundService
{
    /// <summary>Rows sent per pass; more due rows are taken on the next pass straight away.</summary>
    public const int BatchSize = 50;
    private static readonly TimeSpan SafetyPoll = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopes;
    private readonly ChatApiNotificationService _notifier;
    private readonly ILogger<WebhookOutboxDispatcher> _logger;

    public WebhookOutboxDispatcher(IServiceScopeFactory scopes, ChatApiNotificationService notifier,
        ILogger<WebhookOutboxDispatcher> logger)
    {
        _scopes = scopes;
        _notifier = notifier;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var sent = 0;
            try { sent = await DispatchDueAsync(DateTime.UtcNow, stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Webhook outbox pass failed; will retry"); }
            // A full batch means more may be due: go again without waiting.
            if (sent < BatchSize) await _notifier.WaitForOutboxWorkAsync(SafetyPoll, stoppingToken);
        }
    }

    /// <summary>One pass over the due Pending rows, oldest due first. Returns how many rows were attempted.</summary>
    public async Task<int> DispatchDueAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();
        var due = await db.WebhookOutbox
            .Where(w => w.Status == "Pending" && w.NextAttemptAt <= nowUtc)
            .OrderBy(w => w.NextAttemptAt).ThenBy(w => w.WebhookOutboxId)
            .Take(BatchSize)
            .ToListAsync(ct);
        foreach (var row in due)
        {
            var result = await _notifier.DeliverOnceAsync(row.Url, row.EventType, row.Payload, row.Timestamp,
                row.LegacySignature, row.BodySignature, ct);
            Record(row, result, DateTime.UtcNow);
            await db.SaveChangesAsync(ct);
        }
        return due.Count;
    }

    /// <summary>Applies one attempt's result to the row: delivered, failed for good, or rescheduled.</summary>
    public static void Record(WebhookOutbox row, ChatApiNotificationService.DeliveryResult result, DateTime nowUtc)
    {
        row.AttemptCount++;
        switch (result)
        {
            case ChatApiNotificationService.DeliveryResult.Delivered:
                row.Status = "Delivered";
                row.DeliveredAt = nowUtc;
                row.LastError = null;
                break;
            case ChatApiNotificationService.DeliveryResult.PermanentFailure:
                row.Status = "Failed";
                row.LastError = "Refused: the target was not allowed or answered with a client error.";
                break;
            default:
                if (WebhookBackoff.ShouldGiveUp(row.AttemptCount))
                {
                    row.Status = "Failed";
                    row.LastError = $"Gave up after {row.AttemptCount} attempts.";
                }
                else
                {
                    row.NextAttemptAt = nowUtc.AddSeconds(WebhookBackoff.NextDelaySeconds(row.AttemptCount));
                    row.LastError = $"Attempt {row.AttemptCount} failed; retrying.";
                }
                break;
        }
    }
}
