using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;

namespace SelriTo.Web.Import;

/// <summary>Running one job: the Chatwoot walk or an uploaded file, with progress saved as it goes.</summary>
public sealed partial class ImportRunner
{
    /// <summary>Attempts at a Chatwoot batch that ended early before the job is marked failed.</summary>
    public const int MaxBatchAttempts = 3;

    /// <summary>Records of a file between two saves of the job's progress.</summary>
    private const int FileCheckpointEvery = 25;

    private async Task RunJobAsync(int jobId, ChatwootConnection? connection, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IImportRepository>();
        var service = scope.ServiceProvider.GetRequiredService<ImportService>();

        var job = await repo.GetJobAsync(jobId, CancellationToken.None);
        // Cancelled or removed while it waited in the queue.
        if (job is null || job.Status != "queued") return;

        job.Status = "running";
        job.StartedAt ??= DateTime.UtcNow;
        job.FinishedAt = null;
        job.LastError = null;
        await repo.SaveJobAsync(job, CancellationToken.None);

        // Progress is saved whatever the token says, so a cancel keeps the counts; the token is
        // checked after, so the work stops here.
        async Task Checkpoint(CancellationToken token)
        {
            await repo.SaveJobAsync(job, CancellationToken.None);
            token.ThrowIfCancellationRequested();
        }

        try
        {
            if (job.Source == "chatwoot")
            {
                if (connection is null) throw new ImportSourceException("Enter the Chatwoot API access token to start this import.");
                var client = new ChatwootClient(_http.CreateClient(ChatwootClient.HttpClientName), connection, Delay);
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        await RunChatwootAsync(job, client, service, repo, Checkpoint, ct);
                        break;
                    }
                    // A source that stopped answering (refused connection) gets the same second chance.
                    catch (Exception ex) when ((ex is ImportSourceException or HttpRequestException) && attempt < MaxBatchAttempts && !ct.IsCancellationRequested)
                    {
                        // The walk resumes from the saved phase and page.
                        _logger.LogInformation("Import {JobId} batch ended early ({Reason}); trying again", jobId, ex.Message);
                        await repo.SaveJobAsync(job, CancellationToken.None);
                        await Delay(TimeSpan.FromSeconds(30 * attempt), ct);
                    }
                }
            }
            else
            {
                var parsed = ImportFiles.Parse(job.Label, job.Payload ?? "");
                if (parsed.Error is not null) throw new ImportSourceException(parsed.Error);
                await RunFileAsync(job, parsed, service, Checkpoint, ct);
            }

            job.Status = "completed";
            job.Phase = null;
            job.Cursor = 0;
            job.FinishedAt = DateTime.UtcNow;
            // The file is not needed once it has run through.
            job.Payload = null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            bool byUser;
            lock (_gate) byUser = _cancelRequests.Contains(jobId);
            // A shutdown leaves the job running; RecoverAsync picks it up on the next start.
            if (byUser)
            {
                job.Status = "cancelled";
                job.FinishedAt = DateTime.UtcNow;
            }
        }
        catch (Exception ex)
        {
            if (ex is not ImportSourceException) _logger.LogError(ex, "Import job {JobId} failed", jobId);
            job.Status = "failed";
            job.FinishedAt = DateTime.UtcNow;
            job.LastError = Clamp(ex is ImportSourceException ? ex.Message : "The import stopped on an unexpected error (" + ex.GetType().Name + "); see the server log.", 1000);
        }

        await repo.SaveJobAsync(job, CancellationToken.None);
        if (job.Status != "running")
        {
            var audit = scope.ServiceProvider.GetService<AuditLogService>();
            if (audit is not null)
                await audit.RecordAsync(job.CreatedBy, "import." + job.Status, $"import:{job.ImportJobId}", Summary(job), null, CancellationToken.None);
        }
    }

    /// <summary>An uploaded file: reference data, contacts, then conversations, saving progress every few records.</summary>
    private static async Task RunFileAsync(ImportJob job, ImportFileResult parsed, ImportService service,
        Func<CancellationToken, Task> checkpoint, CancellationToken ct)
    {
        var batch = parsed.Batch;
        job.Phase = "labels";
        foreach (var label in batch.Labels) await service.ApplyLabelAsync(job, label, ct);
        job.Phase = "canned";
        foreach (var canned in batch.Canned) await service.ApplyCannedAsync(job, canned, ct);
        // What the file itself could not give is listed once, on the first run of the job.
        if (job.Cursor == 0)
            foreach (var problem in batch.Problems) await service.RecordErrorAsync(job, problem.Kind, problem.ExternalId, problem.Message, ct, nonFatal: true);

        job.Phase = "contacts";
        for (int i = 0; i < batch.Contacts.Count; i++)
        {
            if (i % FileCheckpointEvery == 0) await checkpoint(ct);
            job.Cursor = i + 1;
            await service.ApplyContactAsync(job, batch.Contacts[i], ct);
        }

        job.Phase = "conversations";
        for (int i = 0; i < batch.Conversations.Count; i++)
        {
            if (i % FileCheckpointEvery == 0) await checkpoint(ct);
            job.Cursor = batch.Contacts.Count + i + 1;
            await service.ApplyConversationAsync(job, batch.Conversations[i], parsed.SourceName, ct);
        }
        await checkpoint(ct);
    }
}
