/*
 * Stores knowledge sources and their sync queue, the text chunks and embeddings built from each
 * source, bot test cases with runs and results, and records of which sources bot answers used. Due
 * sources are selected against the caller's time, then claimed one at a time before syncing.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IKnowledgeRepository
{
    Task<IReadOnlyList<KnowledgeSource>> ListSourcesAsync(CancellationToken ct = default);
    Task<KnowledgeSource?> GetSourceAsync(int id, CancellationToken ct = default);
    Task<KnowledgeSource> AddSourceAsync(KnowledgeSource source, CancellationToken ct = default);
    Task UpdateSourceAsync(KnowledgeSource source, CancellationToken ct = default);
    Task DeleteSourceAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Returns the sources due at nowUtc, capped at max.
    /// </summary>
    Task<IReadOnlyList<KnowledgeSource>> GetDueSourcesAsync(DateTime nowUtc, int max, CancellationToken ct = default);
    /// <summary>
    /// The bool result tells whether the claim on the source was taken.
    /// </summary>
    Task<bool> TryClaimAsync(int id, CancellationToken ct = default);
    /// <summary>Puts sources left "syncing" by a stopped process back in the queue.</summary>
    Task RequeueInterruptedAsync(CancellationToken ct = default);
    Task<IReadOnlyList<KnowledgeChunk>> GetChunksAsync(int sourceId, CancellationToken ct = default);
    /// <summary>
    /// Deletes the listed chunk ids and adds new chunks for one source in a single call.
    /// </summary>
    Task ReplaceChunksAsync(int sourceId, IReadOnlyCollection<int> deleteIds, IReadOnlyCollection<KnowledgeChunk> add, CancellationToken ct = default);
    /// <summary>
    /// Writes embeddings for a set of chunks at once.
    /// </summary>
    Task UpdateEmbeddingsAsync(IReadOnlyCollection<KnowledgeChunk> chunks, CancellationToken ct = default);
    /// <summary>
    /// Reads chunks across all sources, capped at max.
    /// </summary>
    Task<IReadOnlyList<KnowledgeChunk>> GetAllChunksAsync(int max, CancellationToken ct = default);
    Task<IReadOnlyList<BotTestCase>> ListTestCasesAsync(CancellationToken ct = default);
    Task<BotTestCase?> GetTestCaseAsync(int id, CancellationToken ct = default);
    Task<BotTestCase> AddTestCaseAsync(BotTestCase testCase, CancellationToken ct = default);
    Task UpdateTestCaseAsync(BotTestCase testCase, CancellationToken ct = default);
    Task DeleteTestCaseAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Adding a run returns the stored run, which is later updated as results arrive.
    /// </summary>
    Task<BotTestRun> AddTestRunAsync(BotTestRun run, CancellationToken ct = default);
    Task UpdateTestRunAsync(BotTestRun run, CancellationToken ct = default);
    Task<BotTestRun?> GetTestRunAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<BotTestRun>> ListTestRunsAsync(int max, CancellationToken ct = default);
    Task AddTestResultAsync(BotTestResult result, CancellationToken ct = default);
    Task<IReadOnlyList<BotTestResult>> GetTestResultsAsync(int runId, CancellationToken ct = default);
    Task AddSourceUsesAsync(IReadOnlyCollection<BotSourceUse> uses, CancellationToken ct = default);
    /// <summary>
    /// Returns the key, title and use count for each source in the time range, capped at max.
    /// </summary>
    Task<IReadOnlyList<(string Key, string Title, int Count)>> GetSourceUsageAsync( DateTime fromUtc, DateTime toUtc, int max, CancellationToken ct = default);
}
