using SelriTo.Core.HelpCenter;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.AI;
using SelriTo.Infrastructure.Data;

namespace SelriTo.Web.HelpCenter;

/// <summary>
/// Feeds the chatbot knowledge base the published help-center articles as external documents.
///
/// <para>
/// The documents are rebuilt whenever <see cref="HelpCenterState.Changed"/> signals, with a
/// 10-minute backstop pass. Without a knowledge base service the sync does nothing.
/// </para>
/// </summary>
public sealed class HelpCenterKnowledgeSync : BackgroundService
{
    private const int MaxArticles = 2000;
    private static readonly TimeSpan Backstop = TimeSpan.FromMinutes(10);

    private readonly IServiceScopeFactory _scopes;
    private readonly HelpCenterState _state;
    private readonly KnowledgeBaseService? _kb;
    private readonly SchemaBootstrapState _schema;
    private readonly ILogger<HelpCenterKnowledgeSync> _logger;
    /// <summary>
    /// The semaphore's maximum count is 1, so any number of signals leaves at most one pending
    /// pass.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    public HelpCenterKnowledgeSync(
        IServiceScopeFactory scopes, HelpCenterState state, SchemaBootstrapState schema,
        ILogger<HelpCenterKnowledgeSync> logger, KnowledgeBaseService? kb = null)
    {
        _scopes = scopes;
        _state = state;
        _schema = schema;
        _logger = logger;
        _kb = kb;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without a knowledge base the hosted service ends at once and never subscribes.
        if (_kb == null)
            return;

        // Subscribing before the first pass means a change made during that pass queues another
        // one.
        _state.Changed += Signal;
        try
        {
            // Startup waits for the schema probe, bounded so a wedged probe cannot stall the
            // sync indefinitely.
            for (int waited = 0; waited < 120 && !_schema.Completed && !stoppingToken.IsCancellationRequested; waited++)
                await Task.Delay(500, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // SyncOnceAsync logs its own non-cancellation failures, so one failed pass does
                // not end the loop.
                await SyncOnceAsync(stoppingToken);
                // Wakes on a signal or after the 10-minute backstop; a pass runs either way.
                // Cancellation throws and is caught below.
                await _signal.WaitAsync(Backstop, stoppingToken);
                // Coalesce a burst of signals into one pass instead of back-to-back full rebuilds.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Unsubscribing stops the singleton state from calling into a stopped service.
            _state.Changed -= Signal;
        }
    }

    private void Signal()
    {
        // Release throws SemaphoreFullException when a pass is already pending.
        try { _signal.Release(); }
        catch (SemaphoreFullException) { }   // one pass already pending; that pass sees the change
    }

    public async Task SyncOnceAsync(CancellationToken ct)
    {
        if (_kb == null)
            return;
        try
        {
            // Each pass gets its own service scope, which is disposed when the pass ends.
            using var scope = _scopes.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IHelpCenterRepository>();
            // Only up to 2,000 published articles are loaded; any beyond that are left out of the
            // knowledge base.
            var articles = await repo.GetAllPublishedAsync(MaxArticles, ct);
            _kb.SetExternalDocuments(
                articles.Select(x => new KnowledgeDocument(
                    $"hc:{x.Portal.Slug}/{x.Article.Locale}/{x.Article.Slug}",
                    x.Article.Title,
                    HelpCenterMarkdown.ToPlainText(x.Article.Body),
                    // A portal with a custom domain is cited at its own host; otherwise at the bundled /hc path.
                    x.Portal.CustomDomain is { } customDomain
                        ? $"https://{customDomain}/{x.Article.Locale}/articles/{x.Article.Slug}"
                        : $"/hc/{x.Portal.Slug}/{x.Article.Locale}/articles/{x.Article.Slug}")));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation still propagates. Other errors are logged, and the next signal or
            // backstop pass retries.
            _logger.LogWarning(e, "Could not load help center articles into the chatbot knowledge base");
        }
    }
}
