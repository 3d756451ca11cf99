/*
 * A hosted loop that, on each pass, rereads the retention setting, resolves the event repository
 * in a new DI scope, and deletes events whose age exceeds that many days. A cancellation during
 * the startup wait, a delete or the hourly delay ends the loop quietly. Any other failure is
 * logged, and the next pass retries.
 */
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.Services
{
    /// <summary>
    /// Deletes visitor behavior/impression events older than the configured
    /// retention window. Runs two minutes after startup and then hourly.
    /// </summary>
    public sealed class VisitorEventRetentionService : BackgroundService
    {
        public const int DefaultRetentionDays = 90;
        private static readonly TimeSpan SweepInterval = TimeSpan.FromHours(1);

        private readonly IServiceScopeFactory _scopes;
        private readonly IConfiguration _config;
        private readonly ILogger<VisitorEventRetentionService> _logger;

        public VisitorEventRetentionService(IServiceScopeFactory scopes,
            IConfiguration config, ILogger<VisitorEventRetentionService> logger)
        {
            _scopes = scopes;
            _config = config;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); }
            catch (OperationCanceledException) { return; }

            while (!stoppingToken.IsCancellationRequested)
            {
                // The value is read on every pass, so a changed setting applies at the next sweep,
                // and a missing key yields 90.
                var days = _config.GetValue<int>("Commerce:EventRetentionDays", DefaultRetentionDays);
                // Zero or a negative value skips deletion, but the loop keeps sleeping, so a later
                // positive value resumes sweeps.
                if (days > 0)
                {
                    try
                    {
                        // Each pass gets its own scope, disposed before the hour-long delay.
                        using var scope = _scopes.CreateScope();
                        var events = scope.ServiceProvider.GetRequiredService<IVisitorEventRepository>();
                        // With days = 90, the cutoff is the current UTC time minus 90 days.
                        var deleted = await events.DeleteOlderThanAsync(
                            DateTime.UtcNow.AddDays(-days), stoppingToken);
                        if (deleted > 0)
                            _logger.LogInformation(
                                "Deleted {Count} visitor events older than {Days} days",
                                deleted, days);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        // The exception is swallowed so that one failed sweep doesn't stop the
                        // service.
                        _logger.LogWarning(ex, "Visitor event retention sweep failed");
                    }
                }

                try { await Task.Delay(SweepInterval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
