using System.Text.Json;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using Microsoft.Extensions.Hosting;

namespace SelriTo.Web.Import;

/// <summary>Runs import jobs one at a time. Single-threaded on purpose: two imports at once would be two HTTP clients to the same Chatwoot, and a per-IP budget must not be spent doubled.</summary>
public sealed partial class ImportRunner : IHostedService
{
    private const string Restarted = "The server restarted during this import. Enter the API token again to carry on; nothing is imported twice.";

    private readonly IServiceScopeFactory _scopes;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<ImportRunner> _logger;
    /// <summary>
    /// _runningJobId, _runningCts, _workerActive, _finishedJobs, _queue and _cancelRequests are
    /// read and written only under _gate.
    /// </summary>
    private int? _runningJobId;
    private CancellationTokenSource? _runningCts;
    private bool _workerActive;
    private int _finishedJobs;
    private readonly object _gate = new();
    private readonly Queue<(int JobId, ChatwootConnection? Connection)> _queue = new();
    private readonly HashSet<int> _cancelRequests = new();
    private readonly CancellationTokenSource _stopping = new();
    private Task _worker = Task.CompletedTask;

    /// <summary>Waiting between a batch that ended early and the next attempt, so a source that has briefly stopped answering is given a chance to answer again rather than being hammered into stopping for good.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    /// <summary>Constructs the runner. It only starts working when <see cref="EnqueueAsync"/> is given a job.</summary>
    public ImportRunner(IServiceScopeFactory scopes, IHttpClientFactory http, ILogger<ImportRunner> logger)
    {
        _scopes = scopes;
        _http = http;
        _logger = logger;
    }

    /// <summary>Called when the worker loop ends, after it has cleared <see cref="_workerActive"/>.</summary>
    public Func<Task>? WorkerExiting { get; set; }

    /// <summary>Jobs this process has run out.</summary>
    /// <remarks>Reset by a restart. Counted under the lock, because the loop that counts it runs on the thread pool while another thread may be asking after it.</remarks>
    public int FinishedJobs { get { lock (_gate) return _finishedJobs; } }

    /// <summary>The import being worked on right now, or null when nothing is running.</summary>
    public int? RunningJobId { get { lock (_gate) return _runningJobId; } }

    Task IHostedService.StartAsync(CancellationToken cancellationToken)
    {
        // Looked for slightly after startup rather than during it.
        _ = Task.Run(async () =>
        {
            try
            {
                // _stopping.Token is used instead of the start-up token, so a host shutting down
                // during the 20-second wait ends this task quietly through
                // OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(20), _stopping.Token);
                await RecoverAsync(_stopping.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not look for interrupted imports"); }
        });
        return Task.CompletedTask;
    }

    async Task IHostedService.StopAsync(CancellationToken cancellationToken)
    {
        _stopping.Cancel();
        // Shutdown waits at most ten seconds for the current job to notice cancellation. After
        // that, the host continues and any unfinished job is found by RecoverAsync on the next
        // start.
        await Task.WhenAny(_worker, Task.Delay(TimeSpan.FromSeconds(10), cancellationToken));
    }

    /// <summary>Puts back into the queue anything that died with the process, so a restart of the server does not strand a job halfway through. File jobs are re-queued for the server to pick up; a Chatwoot one needs its token again, which only the person has, and is marked interrupted with the way back explained. Stale jobs are purged first.</summary>
    public async Task<IReadOnlyList<int>> RecoverAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<SelriTo.Core.Interfaces.IImportRepository>();

        // Stale jobs are purged before active jobs are listed, so a job left over from a long-dead
        // run is not requeued.
        await repo.PurgeStaleAsync(DateTime.UtcNow.AddDays(-2), ct);

        var requeued = new List<int>();
        foreach (var job in await repo.GetActiveJobsAsync(ct))
        {
            lock (_gate)
            {
                // A job this process is already running or holding in the queue is left alone.
                // Otherwise recovery would mark a live job interrupted or queue it twice.
                if (_runningJobId == job.ImportJobId || _queue.Any(q => q.JobId == job.ImportJobId)) continue;
            }

            // The API token is never stored, so a Chatwoot job cannot be resumed without the
            // person. Only file jobs, whose payload is kept, are requeued automatically.
            if (job.Source == "chatwoot")
            {
                job.Status = "interrupted";
                job.LastError = Restarted;
                await repo.SaveJobAsync(job, ct);
                continue;
            }

            job.Status = "queued";
            await repo.SaveJobAsync(job, ct);
            lock (_gate) _queue.Enqueue((job.ImportJobId, null));
            requeued.Add(job.ImportJobId);
        }

        if (requeued.Count > 0) EnsureWorker();
        return requeued;
    }

    /// <summary>Queues a job that has been prepared (and, for Chatwoot, validated with the token) or one that has been left waiting at its preview, and starts the worker if it is not already running. The token is given for this one batch only and is never saved.</summary>
    public async Task<string?> EnqueueAsync(int jobId, ChatwootConnection? connection, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<SelriTo.Core.Interfaces.IImportRepository>();
        var job = await repo.GetJobAsync(jobId, ct);
        if (job is null) return "There is no such import.";
        if (!ImportJobStatus.IsStartable(job.Status))
            return job.Status == "completed"
                ? "This import has finished. To bring in anything new, preview the source again and start that."
                : "This import is already queued or running.";

        lock (_gate)
        {
            // This in-memory check gives a quick answer. The repository check below also catches
            // jobs in an active state from before a restart that this process has not picked up.
            if (_runningJobId is not null || _queue.Count > 0)
                return "Another import is running; start this one when it has finished.";
        }

        // Only one import at a time anywhere, not per source: a second one would be a second HTTP client to the same Chatwoot, and a per-IP budget must not be spent doubled.
        var active = await repo.GetActiveJobsAsync(ct);
        // The job being enqueued is excluded from the check, so a job that is itself still marked
        // active, such as one recovered as interrupted, can be started again.
        if (active.Any(j => j.ImportJobId != jobId))
            return "Another import is running; start this one when it has finished.";

        if (job.Source == "chatwoot")
        {
            if (connection is null) return "Enter the Chatwoot API access token to start this import.";
            // The token must belong to the same source that was previewed, so continuing a job
            // cannot write mappings under one source key with data from another.
            if (connection.SourceKey != job.SourceKey)
                return "The address and account must be the ones this import was previewed with.";
        }
        else if (job.Payload is null)
        {
            return "The uploaded file is no longer kept. Upload it again; anything already imported is recognised and skipped.";
        }

        // The status is saved as "queued" before the entry enters the memory queue. A crash
        // between the two leaves a queued job for RecoverAsync to pick up instead of a job the
        // database does not know about.
        job.Status = "queued";
        job.LastError = null;
        await repo.SaveJobAsync(job, ct);

        lock (_gate) _queue.Enqueue((jobId, connection));
        EnsureWorker();
        return null;
    }

    /// <summary>Stops a job at the next piece of work it gets to. Whatever was made before that is kept and stays mapped, so a cancelled import can be run again later.</summary>
    public async Task<bool> RequestCancelAsync(int jobId, CancellationToken ct)
    {
        lock (_gate)
        {
            if (_runningJobId == jobId)
            {
                _cancelRequests.Add(jobId);
                // For the running job, only the token is cancelled here. The status is written by
                // the job's own run path once it stops, so it is not touched in this method.
                _runningCts?.Cancel();
                return true;
            }
        }

        // Of the queue, every entry for this job and no other.
        bool wasQueued;
        lock (_gate)
        {
            // The queue is rebuilt without this job, keeping the order of every other entry,
            // because Queue<T> cannot remove from the middle.
            var kept = _queue.Where(q => q.JobId != jobId).ToList();
            wasQueued = kept.Count != _queue.Count;
            _queue.Clear();
            foreach (var q in kept) _queue.Enqueue(q);
        }

        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<SelriTo.Core.Interfaces.IImportRepository>();
        var job = await repo.GetJobAsync(jobId, ct);
        // A job that was neither queued here nor active in storage is reported as not cancelled,
        // so a finished or failed job keeps its status.
        if (job is null || (!wasQueued && !ImportJobStatus.IsActive(job.Status))) return false;

        job.Status = "cancelled";
        await repo.SaveJobAsync(job, ct);
        return true;
    }

    /// <summary>For tests: returns once the worker has nothing left to do.</summary>
    public async Task WaitIdleAsync(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            Task worker;
            lock (_gate) worker = _worker;
            if (worker.IsCompleted)
                lock (_gate) if (_queue.Count == 0 && _runningJobId is null) return;
            await Task.WhenAny(worker, Task.Delay(50));
        }
        throw new TimeoutException("The import runner did not become idle.");
    }

    private void EnsureWorker()
    {
        lock (_gate)
        {
            // The flag is set under the same lock the worker clears it under, so at most one
            // worker loop ever runs, whatever the number of callers.
            if (_workerActive) return;
            _workerActive = true;
            _worker = Task.Run(ProcessQueueAsync);
        }
    }

    private async Task ProcessQueueAsync()
    {
        while (true)
        {
            (int JobId, ChatwootConnection? Connection) next = default;
            CancellationTokenSource? cts = null;
            bool exiting;

            lock (_gate)
            {
                // Deciding to exit and clearing _workerActive happen in one locked step. That way
                // an EnqueueAsync racing with the exit either finds its entry dequeued or starts a
                // fresh worker.
                if (_stopping.IsCancellationRequested || !_queue.TryDequeue(out next))
                {
                    _runningJobId = null;
                    _workerActive = false;
                    exiting = true;
                }
                else
                {
                    _runningJobId = next.JobId;
                    // Linking to _stopping means a server shutdown cancels the running job the
                    // same way a user cancel does.
                    cts = _runningCts = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
                    exiting = false;
                }
            }

            if (exiting)
            {
                if (WorkerExiting is not null) await WorkerExiting();

                return;
            }

            try
            {
                // One failing job is logged and the loop moves on, so it cannot stop the jobs
                // queued behind it.
                await RunJobAsync(next.JobId, next.Connection, cts!.Token);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Import job {JobId} stopped unexpectedly", next.JobId);
            }
            finally
            {
                lock (_gate)
                {
                    _runningCts = null;
                    _runningJobId = null;
                    _cancelRequests.Remove(next.JobId);

                    // Counted under the lock, because the worker runs on the thread pool and anyone reading it is on another thread.
                    _finishedJobs++;
                }
                // The token source is disposed only after _runningCts is cleared under the lock,
                // so RequestCancelAsync never cancels a disposed source.
                cts!.Dispose();
            }
        }
    }

    /// <summary>
    /// Phases before contacts, and unknown ones, map to 0. A job that stopped in labels or canned
    /// therefore reruns all reference data, which is cheap and deduplicated by mapping.
    /// </summary>
    private static int PhaseOrder(string? phase) => phase switch
    {
        "contacts" => 2,
        "conversations" => 3,
        _ => 0
    };

    private static async Task RunChatwootAsync(SelriTo.Core.Domain.ImportJob job, ChatwootClient client, ImportService service, SelriTo.Core.Interfaces.IImportRepository repo, Func<CancellationToken, Task> checkpoint, CancellationToken ct)
    {
        int resumeAt = PhaseOrder(job.Phase);
        // The saved cursor is used only when resuming the phase it was saved in. Every later phase
        // starts at page 1.
        int resumePage = Math.Max(1, job.Cursor);

        // Labels and canned responses are account reference data and cheap; they are brought in first, on a run that has not got past them.
        if (resumeAt < PhaseOrder("contacts"))
        {
            job.Phase = "labels";
            var refProblems = new List<ImportProblem>();
            foreach (var raw in await client.GetLabelsAsync(ct))
            {
                if (ChatwootMapper.Label(raw, refProblems) is { } label) await service.ApplyLabelAsync(job, label, ct);
            }

            job.Phase = "canned";
            foreach (var raw in await client.GetCannedResponsesAsync(ct))
            {
                if (ChatwootMapper.Canned(raw, refProblems) is { } canned) await service.ApplyCannedAsync(job, canned, ct);
            }

            foreach (var problem in refProblems) await service.RecordErrorAsync(job, problem.Kind, problem.ExternalId, problem.Message, ct, nonFatal: true);
        }

        if (resumeAt <= PhaseOrder("contacts"))
        {
            // The 100000-page cap ends the loop even if a source never returns an empty page. An
            // empty page is the normal end.
            for (int page = resumeAt == PhaseOrder("contacts") ? resumePage : 1; page <= 100000; page++)
            {
                job.Phase = "contacts";
                job.Cursor = page;
                // The checkpoint runs before each page is fetched, so a resume starts on that
                // page. Records on it that were already applied are recognised by their mappings.
                await checkpoint(ct);

                var fetched = await client.GetContactsPageAsync(page, ct);
                var items = fetched.Items;
                if (items.Count == 0) break;

                foreach (var raw in items)
                {
                    ct.ThrowIfCancellationRequested();
                    var problems = new List<ImportProblem>();
                    var contact = ChatwootMapper.Contact(raw, problems);
                    if (contact is null)
                    {
                        foreach (var p in problems) await service.RecordErrorAsync(job, p.Kind, p.ExternalId, p.Message, ct, nonFatal: true);
                        continue;
                    }

                    await service.ApplyContactAsync(job, contact, ct);
                }
            }
        }

        for (int page = resumeAt == PhaseOrder("conversations") ? resumePage : 1; page <= 100000; page++)
        {
            job.Phase = "conversations";
            job.Cursor = page;
            await checkpoint(ct);

            var fetched = await client.GetConversationsPageAsync(page, ct);
            var items = fetched.Items;
            if (items.Count == 0) break;

            foreach (var raw in items)
            {
                ct.ThrowIfCancellationRequested();
                var id = ImportText.Id(ImportText.Prop(raw, "id"));
                if (id is null) { await service.RecordErrorAsync(job, "conversation", null, "A conversation without an id was skipped.", ct, nonFatal: true); continue; }

                // Conversations already imported are skipped without reading the messages, which for a large account is by far the expensive part.
                var existing = await repo.GetMappingAsync(job.SourceKey, "conversation", id, ct);
                if (existing is not null)
                {
                    // Already imported is not the same as imported here: a batch that stopped early can be continued from its preview, and doing what an earlier run did is what a continuation is for. Only what another job imported is counted.
                    if (existing.ImportJobId != job.ImportJobId) job.AlreadyImported++;
                    continue;
                }

                var (messages, totalUnknown) = await client.GetMessagesAsync(id, ImportText.MaxMessagesPerConversation, ct);
                var problems = new List<ImportProblem>();
                var conversation = ChatwootMapper.Conversation(raw, messages, problems);
                if (conversation is null)
                {
                    foreach (var p in problems) await service.RecordErrorAsync(job, p.Kind, p.ExternalId, p.Message, ct, nonFatal: true);
                    continue;
                }

                if (totalUnknown)
                    await service.RecordErrorAsync(job, "message", id, $"Only the latest {ImportText.MaxMessagesPerConversation} messages were read.", ct, nonFatal: false);

                await service.ApplyConversationAsync(job, conversation, "Chatwoot", ct);
                // A checkpoint after every conversation, not just every page, keeps the progress
                // that a cancel or crash would otherwise lose to one conversation at most.
                await checkpoint(ct);
            }
        }
    }

    private static string Summary(SelriTo.Core.Domain.ImportJob j) =>
        $"contacts_created={j.ContactsCreated},contacts_matched={j.ContactsMatched},conversations={j.ConversationsImported}," +
        $"messages={j.MessagesImported},notes={j.NotesImported},labels={j.LabelsCreated},canned={j.CannedCreated}," +
        $"already={j.AlreadyImported},failed={j.Failed}";

    private static string Clamp(string value, int max) => value.Length <= max ? value : value[..max];
}
