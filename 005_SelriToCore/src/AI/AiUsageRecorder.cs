using SelriTo.Core.Domain;

namespace SelriTo.Core.AI;

/// <summary>
/// Counts AI calls, failures and tokens per (day, feature, provider) in memory and writes them in
/// batches through the store it is given (AiUsageDaily upserts). Recording never blocks or throws;
/// a batch that fails to store is kept and retried with the next flush.
/// </summary>
public sealed class AiUsageRecorder
{
    /// <summary>How often recording starts a background flush on its own.</summary>
    public static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(1);
    private const int MaxProviderLength = 20;

    private sealed class Counter
    {
        public int Calls, Failures;
        public long InputTokens, OutputTokens;
    }

    private readonly Func<IReadOnlyCollection<AiUsageDelta>, CancellationToken, Task> _store;
    private readonly Dictionary<(DateTime Day, string Feature, string Provider), Counter> _pending = new();
    private readonly object _lock = new();
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private DateTime _lastFlush = DateTime.UtcNow;
    private int _autoFlushing;

    /// <param name="store">Adds the deltas to the stored daily rows (e.g. IAiCopilotRepository.AddUsageAsync in a fresh scope).</param>
    public AiUsageRecorder(Func<IReadOnlyCollection<AiUsageDelta>, CancellationToken, Task> store)
        => _store = store;

    /// <summary>Counts one provider call of <paramref name="feature"/> today (UTC); Calls includes the failed ones.</summary>
    public void Record(string? feature, string? provider, bool ok, long inputTokens, long outputTokens)
    {
        var name = (provider ?? "").Trim();
        if (name.Length == 0) name = "unknown";
        if (name.Length > MaxProviderLength) name = name[..MaxProviderLength];
        var now = DateTime.UtcNow;
        var key = (now.Date, AiFeatures.Normalize(feature), name);

        bool due;
        lock (_lock)
        {
            Add(key, 1, ok ? 0 : 1, Math.Max(0, inputTokens), Math.Max(0, outputTokens));
            due = now - _lastFlush >= FlushInterval;
        }

        if (due && Interlocked.CompareExchange(ref _autoFlushing, 1, 0) == 0)
        {
            _ = Task.Run(async () =>
            {
                try { await FlushAsync(); }
                catch { /* kept in memory; the next flush retries */ }
                finally { Volatile.Write(ref _autoFlushing, 0); }
            });
        }
    }

    /// <summary>Writes everything recorded so far. On failure the counts are kept and the error rethrown.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        await _flushGate.WaitAsync(ct);
        try
        {
            List<AiUsageDelta> batch;
            lock (_lock)
            {
                _lastFlush = DateTime.UtcNow;
                batch = _pending.Select(kv => new AiUsageDelta(kv.Key.Day, kv.Key.Feature, kv.Key.Provider,
                    kv.Value.Calls, kv.Value.Failures, kv.Value.InputTokens, kv.Value.OutputTokens)).ToList();
                _pending.Clear();
            }
            if (batch.Count == 0) return;

            try
            {
                await _store(batch, ct);
            }
            catch
            {
                lock (_lock)
                    foreach (var d in batch)
                        Add((d.Day, d.Feature, d.Provider), d.Calls, d.Failures, d.InputTokens, d.OutputTokens);
                throw;
            }
        }
        finally
        {
            _flushGate.Release();
        }
    }

    private void Add((DateTime, string, string) key, int calls, int failures, long input, long output)
    {
        if (!_pending.TryGetValue(key, out var c)) _pending[key] = c = new Counter();
        c.Calls += calls;
        c.Failures += failures;
        c.InputTokens += input;
        c.OutputTokens += output;
    }
}
