/*
 * Pages through conversation ids that have no contact, starting past the largest id handled so
 * far, and links each one through ContactService in its own DI scope. Configuration sets whether
 * it runs, the batch size and the pause between batches. It waits ten seconds after start and does
 * not run if schema bootstrap recorded contact-related failures. Cancellation ends it quietly, a
 * failed batch read ends the pass, and a failed session is counted and skipped.
 */
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.Data;
using Microsoft.Extensions.Hosting;

namespace SelriTo.Web.Services;

/// <summary>
/// One-off, resumable pass that links conversations created without a contact (typed names
/// before contact identity existed) to a contact. Cursor-based — progress lives in the data,
/// not in memory, and a restart resumes where it stopped.
/// </summary>
public sealed class ContactBackfillService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<ContactBackfillService> _logger;
    private readonly SchemaBootstrapState _schema;
    private readonly bool _enabled;
    private readonly int _batchSize;
    private readonly TimeSpan _pause;

    public ContactBackfillService(
        IServiceScopeFactory scopes,
        ILogger<ContactBackfillService> logger,
        SchemaBootstrapState schema,
        IConfiguration configuration)
    {
        _scopes = scopes;
        _logger = logger;
        _schema = schema;
        _enabled = configuration.GetValue("Contacts:BackfillEnabled", true);
        // Out-of-range settings are clamped rather than rejected: a batch size of 5000 becomes
        // 1000 and 0 becomes 1, and the pause stays between 0 and 60000 ms.
        _batchSize = Math.Clamp(configuration.GetValue("Contacts:BackfillBatchSize", 100), 1, 1000);
        _pause = TimeSpan.FromMilliseconds(Math.Clamp(configuration.GetValue("Contacts:BackfillPauseMs", 1000), 0, 60000));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_enabled) return;

        try { await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // The prefix checks are ordinal, so they are case-sensitive.
        if (_schema.Failures.Keys.Any(k => k.StartsWith("Contact", StringComparison.Ordinal)
            || k.StartsWith("SupportSession.ContactId", StringComparison.Ordinal)))
        {
            _logger.LogWarning("Contact backfill skipped: the contact tables were not created (see /health/ready).");
            return;
        }

        var cursor = 0;
        var linked = 0;
        var failed = 0;

        while (!stoppingToken.IsCancellationRequested)
        {
            IReadOnlyList<int> ids;
            try
            {
                // The scope is disposed right after the read, before any linking starts.
                using var scope = _scopes.CreateScope();
                ids = await scope.ServiceProvider.GetRequiredService<IContactRepository>()
                    .GetUnlinkedSessionIdsAsync(cursor, _batchSize, stoppingToken);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Contact backfill could not read unlinked conversations; stopping until next start");
                return;
            }

            if (ids.Count == 0) break;

            foreach (var id in ids)
            {
                // The cursor moves past failed sessions too, so a failing session is not retried
                // in this pass, and Max keeps the cursor from moving backwards.
                cursor = Math.Max(cursor, id);
                try
                {
                    using var scope = _scopes.CreateScope();
                    var linker = scope.ServiceProvider.GetRequiredService<ContactService>();
                    // A null result counts as neither linked nor failed.
                    if (await linker.LinkSessionAsync(id, stoppingToken) is not null) linked++;
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    failed++;
                    _logger.LogDebug(ex, "Contact backfill skipped session {SessionId}", id);
                }
            }

            // Linked grows by at most one batch per loop, so this logs about once per thousand:
            // with a batch of 100, a total of 1050 logs (remainder 50) and 1150 does not (150).
            if (linked > 0 && linked % 1000 < _batchSize)
                _logger.LogInformation("Contact backfill: {Linked} conversations linked so far", linked);

            try { await Task.Delay(_pause, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }

        // The summary is written only if at least one session was linked or skipped.
        if (linked > 0 || failed > 0)
            _logger.LogInformation("Contact backfill finished: {Linked} linked, {Failed} skipped", linked, failed);
    }
}
