using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Infrastructure.AI;
using SelriTo.Infrastructure.Data;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>
/// Background worker that runs due knowledge syncs on a schedule and keeps the
/// retrieval index in step with the database. Claims rows atomically, so it is safe
/// beside a future multi-process host, and wakes immediately when an admin syncs now.
/// </summary>
public sealed class KnowledgeSyncService : BackgroundService
{
    /// <summary>
    /// The fallback interval. Wake cuts the wait short.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory _scopes;
    private readonly SchemaBootstrapState _schema;
    private readonly IFeatureGate _gate;
    private readonly Microsoft.Extensions.Logging.ILogger<KnowledgeSyncService> _logger;
    private readonly KnowledgeBaseService? _kb;
    /// <summary>
    /// A maximum count of 1 collapses many wakes before the next wait into one extra pass.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    /// <summary>
    /// Starts true, so the first pass loads the index.
    /// </summary>
    private volatile bool _reloadRequested = true;

    public KnowledgeSyncService(IServiceScopeFactory scopes, SchemaBootstrapState schema, IFeatureGate gate,
        Microsoft.Extensions.Logging.ILogger<KnowledgeSyncService> logger, KnowledgeBaseService? kb = null)
    {
        _scopes = scopes;
        _schema = schema;
        _gate = gate;
        _logger = logger;
        _kb = kb;
    }

    public void Wake()
    {
        // Already signalled means a pass is pending anyway.
        try { _signal.Release(); } catch (SemaphoreFullException) { }
    }

    public void RequestReload()
    {
        _reloadRequested = true;
        Wake();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Waits up to 120 × 500 ms = 60 s for schema bootstrap, then goes on regardless.
            for (var i = 0; i < 120 && !_schema.Completed && !stoppingToken.IsCancellationRequested; i++)
                await Task.Delay(500, stoppingToken);

            using (IServiceScope scope = _scopes.CreateScope())
            {
                try
                {
                    // Runs once at start, before this worker claims anything.
                    await scope.ServiceProvider.GetRequiredService<IKnowledgeRepository>()
                        .RequeueInterruptedAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Could not requeue interrupted knowledge syncs");
                }
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var syncedAny = await SyncDueAsync(stoppingToken);
                    if (syncedAny) _reloadRequested = true;
                    if (_reloadRequested)
                    {
                        // The flag is cleared before reloading, so a request that arrives during
                        // the reload triggers another one.
                        _reloadRequested = false;
                        await ReloadIndexAsync(stoppingToken);
                    }
                    // Runs on every pass, even when nothing synced.
                    if (_kb != null && _gate.IsEnabled(PaidFeature.KnowledgeBase))
                        await _kb.EmbedPendingAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Knowledge sync pass failed; retrying at the next poll");
                }

                // Returns on Wake or after Poll. The result is deliberately ignored.
                await _signal.WaitAsync(Poll, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Claims and syncs every overdue source. True when at least one ran.</summary>
    private async Task<bool> SyncDueAsync(CancellationToken ct)
    {
        // With the feature off nothing syncs, but the index still reloads.
        if (!_gate.IsEnabled(PaidFeature.KnowledgeBase)) return false;
        var any = false;
        // One at a time, re-reading the queue after each sync: a weekly site sync can
        // take hours, and dailies that came due meanwhile must run before the next
        // weekly site, not after all of them (one pass caps at 20 rounds).
        for (var round = 0; round < 20 && !ct.IsCancellationRequested; round++)
        {
            using IServiceScope scope = _scopes.CreateScope();
            IKnowledgeRepository repo = scope.ServiceProvider.GetRequiredService<IKnowledgeRepository>();
            var due = await repo.GetDueSourcesAsync(DateTime.UtcNow, 1, ct);
            if (due.Count == 0) break;

            // One source per claim: other processes may run their own syncs, and the
            // next pass re-reads the queue rather than trusting this batch.
            var source = due[0];
            // Another worker took it. Skipping still uses up one of the 20 rounds.
            if (!await repo.TryClaimAsync(source.KnowledgeSourceId, ct)) continue;
            _logger.LogInformation("Syncing knowledge source {Id} ({Kind})", source.KnowledgeSourceId, source.Kind);
            var service = scope.ServiceProvider.GetRequiredService<KnowledgeIngestionService>();
            KnowledgeSyncOutcome outcome = await service.SyncAsync(source.KnowledgeSourceId, ct);
            _logger.LogInformation("Knowledge source {Id}: {Pages} pages, {Changed} changed, {Chunks} chunks, {Embedded} embedded, {Errors} notes",
                source.KnowledgeSourceId, outcome.Pages, outcome.PagesChanged, outcome.Chunks, outcome.Embedded, outcome.Errors.Count);
            any = true;
            // This source's new chunks are live now, not at the next poll.
            await ReloadIndexAsync(ct);
        }
        return any;
    }

    /// <summary>
    /// Caps the in-memory index. Which chunks fit under the cap is up to the repository.
    /// </summary>
    public const int MaxIndexedChunks = 50000;

    public async Task ReloadIndexAsync(CancellationToken ct)
    {
        // Without a knowledge base service there is no index to fill.
        if (_kb == null) return;
        using IServiceScope scope = _scopes.CreateScope();
        IReadOnlyList<SelriTo.Core.Domain.KnowledgeChunk> chunks =
            await scope.ServiceProvider.GetRequiredService<IKnowledgeRepository>()
                .GetAllChunksAsync(MaxIndexedChunks, ct);
        _kb.SetSourceChunks(chunks.Select(c => new KnowledgeChunkEntry(
            c.KnowledgeSourceId, c.Url, c.Title, c.Text, SelriTo.Core.AI.Knowledge.EmbeddingMath.FromBytes(c.Embedding), c.EmbeddingModel)));
    }
}
