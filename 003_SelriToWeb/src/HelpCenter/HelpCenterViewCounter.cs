using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;

namespace SelriTo.Web.HelpCenter;

/// <summary>
/// Counts article views for the public site and the widget without a database write per view:
/// views are tallied in memory and written in one batch every 30 seconds (and at shutdown).
///
/// A reader is counted once per article per hour (keyed by a hash of address and browser, never
/// stored), HEAD requests and self-declared crawlers are not counted, and the memory used is
/// bounded, so a flood of requests can neither inflate the popular list much nor grow the heap.
/// </summary>
public sealed class HelpCenterViewCounter : BackgroundService
{
    private static readonly TimeSpan FlushEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SeenWindow = TimeSpan.FromHours(1);
    private const int MaxSeen = 50_000;
    private const int MaxPendingArticles = 10_000;

    private static readonly string[] BotMarks = { "bot", "crawler", "spider", "slurp", "preview", "monitor", "curl", "wget", "python-requests" };

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<HelpCenterViewCounter> _logger;
    private readonly ConcurrentDictionary<int, int> _pending = new();
    private readonly ConcurrentDictionary<string, DateTime> _seen = new();

    public HelpCenterViewCounter(IServiceScopeFactory scopes, ILogger<HelpCenterViewCounter> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>Notes one view of a published article by the request's reader.</summary>
    public void Record(int articleId, HttpContext context)
    {
        if (HttpMethods.IsHead(context.Request.Method)) return;
        var agent = context.Request.Headers.UserAgent.ToString();
        if (agent.Length == 0 || BotMarks.Any(m => agent.Contains(m, StringComparison.OrdinalIgnoreCase))) return;

        var now = DateTime.UtcNow;
        var reader = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ClientIp.Get(context) + "\n" + agent)), 0, 12);
        var key = articleId + ":" + reader;
        if (_seen.TryGetValue(key, out var at) && now - at < SeenWindow) return;
        if (_seen.Count >= MaxSeen) Prune(now);
        // When the set is still full after pruning, the view is dropped rather than counted
        // without a de-duplication record.
        if (_seen.Count >= MaxSeen) return;
        _seen[key] = now;

        if (_pending.Count >= MaxPendingArticles && !_pending.ContainsKey(articleId)) return;
        _pending.AddOrUpdate(articleId, 1, (_, n) => n + 1);
    }

    private void Prune(DateTime now)
    {
        foreach (var (key, at) in _seen)
            if (now - at >= SeenWindow) _seen.TryRemove(key, out _);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(FlushEvery, stoppingToken);
                await FlushAsync(stoppingToken);
                Prune(DateTime.UtcNow);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The last batch is written at shutdown with its own short budget.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await FlushAsync(cts.Token);
        }
    }

    /// <summary>Writes the tallied views. A failed write puts them back for the next pass.</summary>
    public async Task FlushAsync(CancellationToken ct)
    {
        var batch = new Dictionary<int, int>();
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var n) && n > 0) batch[id] = n;
        if (batch.Count == 0) return;
        try
        {
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IHelpCenterRepository>().AddViewsAsync(batch, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not store help center views; keeping them for the next pass");
            foreach (var (id, n) in batch) _pending.AddOrUpdate(id, n, (_, m) => m + n);
        }
    }
}
