using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>Wakes snoozed conversations whose time has come (ConversationService.WakeDueSnoozesAsync), once a minute.</summary>
public sealed class SnoozeWakeService(IServiceScopeFactory scopes, ILogger<SnoozeWakeService> logger) : BackgroundService
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The do-while runs one pass at startup, then one per tick.
        using var timer = new PeriodicTimer(Interval);
        try
        {
            do
            {
                try
                {
                    // A fresh scope per pass keeps nothing resolved here alive beyond one run.
                    using var scope = scopes.CreateScope();
                    var woken = await scope.ServiceProvider.GetRequiredService<ConversationService>().WakeDueSnoozesAsync(stoppingToken);
                    if (woken > 0) logger.LogInformation("Woke {Count} snoozed conversation(s)", woken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "Waking snoozed conversations failed");
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) { }
    }
}

/// <summary>
/// Deletes chat uploads (App_Data/uploads/chat, with their token and name files) older than
/// <c>Uploads:ChatRetentionDays</c>; 0 or less, the default, keeps them.
/// </summary>
public sealed class UploadSweepService(IWebHostEnvironment environment, IConfiguration configuration,
    ILogger<UploadSweepService> logger) : BackgroundService
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Read once at startup; changing the setting needs a restart. With 0 or less the service
        // ends at once.
        var days = configuration.GetValue("Uploads:ChatRetentionDays", 0);
        if (days <= 0) return;
        using var timer = new PeriodicTimer(Interval);
        try
        {
            do
            {
                try
                {
                    var root = Path.Combine(environment.ContentRootPath, "App_Data", "uploads", "chat");
                    // In a do-while, continue jumps to the tick wait, so a missing folder waits
                    // for the next tick rather than spinning.
                    if (!Directory.Exists(root)) continue;
                    // Only files directly in the folder are considered.
                    var files = new DirectoryInfo(root).EnumerateFiles()
                        .Select(f => new UploadRetention.FileEntry(f.FullName, f.LastWriteTimeUtc));
                    var removed = 0;
                    foreach (var path in UploadRetention.SelectExpired(files, TimeSpan.FromDays(days), DateTime.UtcNow))
                    {
                        // A file that cannot be deleted is skipped and the rest continue. Other
                        // errors abort the pass and are logged below.
                        try { File.Delete(path); removed++; }
                        catch (IOException ex) { logger.LogDebug(ex, "Could not delete upload {Path}", path); }
                    }
                    if (removed > 0) logger.LogInformation("Deleted {Count} expired chat upload file(s)", removed);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "Chat upload sweep failed");
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) { }
    }
}
