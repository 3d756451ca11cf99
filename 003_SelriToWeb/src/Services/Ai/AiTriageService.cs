using SelriTo.Core.AI;
using SelriTo.Core.Contacts;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Services.Ai;

/// <summary>
/// Classifies a conversation with the chatbot provider and applies what the classifier
/// believes is right — a label, a priority, a sentiment, a language, a unit — or only
/// suggests it when the rule says so.
///
/// The unit and the priority are set only while neither is set, and contact attributes
/// only while they are missing — an agent's choice is never overwritten. Every change
/// is audited under the author "ai-triage".
///
/// None of it runs without a licensed copilot feature and a configured provider.
///
/// Dispatched rules run the work on a task and never look at the queue's outcome, so
/// <see cref="TryEnqueueAsync"/> reports the only verdict it can give without the model:
/// queued, skipped (no provider, queue full) or done (already classified).
/// <see cref="RunAsync"/> is the accurate report, used by the test endpoint: applied,
/// nothing, failed (the provider did not answer — the marker is released so a later
/// trigger retries) or invalid (the answer was not the JSON asked for).
/// </summary>
public sealed class AiTriageService
{
    /// <summary>
    /// Shares the calls the chatbot and the reply suggestions already count against
    /// "Copilot:PerDay" — one daily number for everything the AI does.
    /// </summary>
    public const string BudgetKey = "automation:ai_triage";

    /// <summary>The author hint of every out-of-queue decision this service applies or records.</summary>
    public const string AuthorId = "ai-triage";

    /// <summary>The display name shown next to notes and replies this service writes.</summary>
    public const string AuthorName = "AI triage";

    /// <summary>
    /// Jobs waiting plus running. Past it, a new job is skipped rather than piled up.
    /// </summary>
    public const int MaxQueued = 100;

    /// <summary>
    /// Provider calls allowed at once. The queue itself runs on the threadpool; this
    /// keeps a busy site from firing unbounded concurrent requests at the provider.
    /// </summary>
    private const int MaxConcurrent = 2;

    /// <summary>
    /// Newest messages read as the transcript — the classifier needs the recent
    /// picture, not the whole conversation, and the limit bounds the prompt however
    /// long the conversation runs.
    /// </summary>
    private const int MaxTranscriptMessages = 40;

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<AiTriageService> _logger;
    private readonly AgentAiRateLimiter? _limiter;
    private readonly ChatbotConfig? _config;

    private int _queued;
    private readonly SemaphoreSlim _slots = new(MaxConcurrent, MaxConcurrent);

    // Creating a definition reads, grows and saves the whole list.
    private readonly SemaphoreSlim _definitionsLock = new(1, 1);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(int SessionId, string MarkerKey), byte> _inFlight = new();

    // The dispatched runs in flight, so a test or a drain can let them finish.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Task, byte> _running = new();

    /// <summary>
    /// Swapped out by tests so a dispatched classification can be observed.
    /// </summary>
    public Func<Func<Task>, Task> Dispatch { get; set; } = work => Task.Run(work);

    public AiTriageService(
        IServiceScopeFactory scopes,
        ILogger<AiTriageService> logger,
        AgentAiRateLimiter? limiter = null,
        ChatbotConfig? config = null)
    {
        _scopes = scopes;
        _logger = logger;
        _limiter = limiter;
        _config = config;
    }

    /// <summary>A plain reason when the service cannot work right now, otherwise null.</summary>
    public string? UnavailableReason()
    {
        using var scope = _scopes.CreateScope();
        return UnavailableReason(scope.ServiceProvider);
    }

    // The licensed feature and a configured provider: without both the rule reports
    // skipped with this reason and the conversation is untouched.
    private static string? UnavailableReason(IServiceProvider sp)
    {
        if (sp.GetService<IFeatureGate>()?.IsEnabled(PaidFeature.CopilotAssistant) != true)
        {
            return "AI triage is part of SelriTo Premium (AI assistant); the rule is kept but nothing is classified";
        }

        if (sp.GetService<IChatbotService>() is null)
        {
            return "no AI provider is configured (set Chatbot:Enabled and a provider in appsettings.json)";
        }

        return null;
    }

    /// <summary>
    /// Queues the classification to run in the background and reports whether it was
    /// accepted. <see cref="RunAsync"/> is the accurate report (applied, nothing changed,
    /// the copilot did not answer), but a dispatched rule never looks at it, so the rule
    /// outcome stops at queued, skipped (no provider, queue full) or done (already
    /// classified).
    /// </summary>
    public async Task<AiTriageOutcome> TryEnqueueAsync(AiTriageJob job, CancellationToken ct = default)
    {
        using (var scope = _scopes.CreateScope())
        {
            var reason = UnavailableReason(scope.ServiceProvider);
            if (reason is not null)
            {
                return new AiTriageOutcome("skipped", reason);
            }

            // Already classified by this rule: the attribute is what suppresses a
            // second run.
            IReadOnlyDictionary<string, string> attributes =
                await scope.ServiceProvider.GetRequiredService<IAutomationRepository>()
                    .GetConversationAttributesAsync(job.SessionId, ct);
            if (attributes.ContainsKey(AiTriage.MarkerKey(job.Trigger)))
            {
                return new AiTriageOutcome("done", "already classified by this rule");
            }
        }

        // The limiter is taken inside the run, before the marker is written, so a call
        // refused by the daily cap stays retryable.
        if (Interlocked.Increment(ref _queued) > MaxQueued)
        {
            Interlocked.Decrement(ref _queued);
            _logger.LogWarning(
                "AI triage queue is full; skipping conversation {SessionId}", job.SessionId);
            return new AiTriageOutcome("skipped", "the AI triage queue is full");
        }

        var task = Dispatch(async () =>
        {
            try
            {
                // The gate is awaited inside the dispatched work, so at most MaxConcurrent runs
                // call the provider while the rest wait here; each waiting job still counts toward
                // MaxQueued until its finally runs.
                await _slots.WaitAsync(CancellationToken.None);
                try
                {
                    // The event's cancellation dies with the HTTP response; the background
                    // run lives with the host.
                    await RunAsync(job, CancellationToken.None);
                }
                finally
                {
                    _slots.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AI triage of conversation {SessionId} failed", job.SessionId);
            }
            finally
            {
                // Decremented in the outer finally so the count drops whatever happened inside,
                // including a throw from RunAsync or the semaphore wait; without it the queue
                // would fill up permanently after a hundred failures.
                Interlocked.Decrement(ref _queued);
            }
        });

        // Track the task until it finishes so a test or a drain can join it.
        _running.TryAdd(task, 0);
        // Removal is a continuation so a finished task leaves the dictionary even when nobody
        // awaits it; a task that completed before this line still runs the continuation, so
        // nothing is left behind.
        _ = task.ContinueWith(t => _running.TryRemove(t, out _), TaskScheduler.Default);
        return new AiTriageOutcome("queued", "AI classification queued");
    }

    /// <summary>Waits for every dispatched classification to finish.</summary>
    public async Task WhenIdleAsync()
    {
        while (!_running.IsEmpty)
        {
            // Loops because runs dispatched while waiting add new tasks; the snapshot from ToArray
            // is joined, then the dictionary is checked again until it is empty.
            await Task.WhenAll(_running.Keys.ToArray());
        }
    }

    /// <summary>
    /// Classifies one conversation and applies or suggests the result. Marks the
    /// conversation so the same rule never classifies it again.
    /// </summary>
    public async Task<AiTriageOutcome> RunAsync(AiTriageJob job, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var sp = scope.ServiceProvider;
        var sessionId = job.SessionId;

        // Same refusal as the enqueue path — the manual run says why nothing happened.
        var unavailable = UnavailableReason(sp);
        if (unavailable is not null)
        {
            return Skip(job, unavailable);
        }

        var automation = sp.GetRequiredService<IAutomationRepository>();
        var sessions = sp.GetRequiredService<ISessionRepository>();

        var session = await sessions.GetByIdAsync(sessionId, ct);
        if (session is null)
        {
            // Deleted while the job waited in the queue — nothing to mark, nothing to apply.
            return Skip(job, "the conversation no longer exists");
        }

        var marker = AiTriage.MarkerKey(job.Trigger);
        var existing = await automation.GetConversationAttributesAsync(sessionId, ct);
        if (existing.ContainsKey(marker))
        {
            // Dispatched and manual runs share the marker — whichever lands first
            // is the only classification of the event.
            return new AiTriageOutcome("done", "already classified by this rule");
        }

        // The process-local guard against two concurrent runs for the same conversation
        // and marker. Released in the finally below.
        if (!_inFlight.TryAdd((sessionId, marker), 0))
        {
            return new AiTriageOutcome("done", "already being classified");
        }

        try
        {
            // The transcript is read before the budget is taken, so an empty conversation costs no
            // call from the daily limit.
            var transcript = await TranscriptAsync(sp, session, job.MessageText, ct);
            if (transcript.Count == 0)
            {
                return Skip(job, "nothing to classify yet");
            }

            // Ask before the marker is written so a refused call stays retryable on the
            // next matching event.
            if (_limiter is not null && !_limiter.TryTakeDaily(BudgetKey, 1, out _))
            {
                return Skip(job, $"the daily AI limit is reached ({_limiter.PerDay} calls, Copilot:PerDay)");
            }

            // The marker is claimed as "pending" BEFORE the provider call, so repeated
            // events arriving while the call is in flight do not pay for it again. If
            // someone else wrote it first, this run stops here.
            if (!await TrySetMarkerAsync(automation, sessionId, marker, "pending", ct))
            {
                return new AiTriageOutcome("done", "already classified by this rule");
            }

            var input = await InputAsync(sp, transcript, job.Settings, ct);
            var request = AiTriage.BuildRequest(input);
            request.Model = _config?.Model;

            // Bound the provider call so a hung endpoint does not hold the job.
            string answer;
            try
            {
                // Linked to the caller's token so either the caller's cancellation or the
                // 45-second ProviderTimeout ends the call.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(ProviderTimeout);
                var reply = await sp.GetRequiredService<IChatbotService>()
                    .SendMessageAsync(request, timeout.Token);
                answer = reply.Content ?? "";
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The IsCancellationRequested guard keeps the caller's own cancellation
                // out of it; the timeout lands here.
                _logger.LogWarning(ex,
                    "AI triage provider call failed for conversation {SessionId}", sessionId);
                // Released before auditing so the retry is possible even if the audit write fails.
                await ClearMarkerAsync(automation, sessionId, marker, ct);

                await AuditAsync(sp, job,
                    $"failed: the AI provider did not answer ({ex.GetType().Name})", ct);
                return new AiTriageOutcome("failed", "the AI provider did not answer");
            }

            var decision = AiTriage.Parse(answer, input);
            if (!decision.Valid)
            {
                // An unusable answer is not retried; the marker stops repeated calls,
                // the audit records why nothing happened.
                await TrySetMarkerAsync(automation, sessionId, marker, "invalid", ct, overwrite: true);
                await AuditAsync(sp, job, "the model's answer was not the JSON asked for; nothing applied", ct);
                return new AiTriageOutcome("invalid",
                    "the model's answer was not the JSON asked for; nothing applied");
            }

            // SuggestOnly writes nothing to the conversation except the note and the marker;
            // ApplyAsync is the only path that changes labels, priority, unit, team or attributes.
            var outcome = job.Settings.SuggestOnly ? Suggest(decision) : await ApplyAsync(sp, session, decision, ct);

            if (decision.Dropped.Count > 0)
            {
                outcome.Lines.Add(
                    "Not used: " + string.Join("; ", decision.Dropped) + ".");
            }

            // The rule's audit trail in the conversation: one private note, whatever
            // was applied — the conversation shows what the classifier did and why,
            // without it having to be found in the activity log.
            if (outcome.Lines.Count > 0)
            {
                var prefix = string.IsNullOrWhiteSpace(job.RuleName)
                    ? AuthorName
                    : $"AI triage (rule \"{job.RuleName}\")";
                var notes = scope.ServiceProvider.GetRequiredService<IConversationRepository>();
                await notes.AddNoteAsync(
                    new ConversationNote
                    {
                        SessionId = sessionId,
                        AuthorId = AuthorId,
                        AuthorName = AuthorName,
                        Body = Clamp(
                            ($"{prefix} {outcome.Lines[0]}\n" +
                            string.Join("\n", outcome.Lines.Skip(1)) + "\n" +
                            "Agents can change any of this; this rule will not classify the conversation again.")
                                .Replace("\n\n", "\n"),
                            4000),
                        CreatedAt = DateTime.UtcNow
                    },
                    [],
                    ct);
            }

            // The terminal status replaces "pending", so later events see the marker and stop at
            // the enqueue check.
            await TrySetMarkerAsync(automation, sessionId, marker, outcome.Status, ct, overwrite: true);
            await AuditAsync(sp, job, outcome.Status + ": " + string.Join(" ", outcome.Lines), ct);
            return new AiTriageOutcome(outcome.Status, string.Join(" ", outcome.Lines));
        }
        finally
        {
            _inFlight.TryRemove((sessionId, marker), out _);
        }
    }

    private static Result Suggest(AiTriageDecision d)
    {
        var outcome = new Result();
        var lines = Describe(d).ToList();
        // No lines means status stays "nothing" and no note is written.
        if (lines.Count == 0)
        {
            return outcome;
        }

        outcome.Status = "suggested";
        outcome.Lines.Add("suggests (nothing was changed): " + string.Join("; ", lines) + ".");
        return outcome;
    }

    private static IEnumerable<string> Describe(AiTriageDecision d)
    {
        foreach (var label in d.Labels)
        {
            yield return $"label {label.Value} ({AiTriage.Pct(label.Confidence)})";
        }

        if (d.Priority is not null)
        {
            yield return $"priority {d.Priority.Value} ({AiTriage.Pct(d.Priority.Confidence)})";
        }

        if (d.Sentiment is not null)
        {
            yield return $"sentiment {d.Sentiment.Value} ({AiTriage.Pct(d.Sentiment.Confidence)})";
        }

        if (d.Language is not null)
        {
            yield return $"language {d.Language.Value} ({AiTriage.Pct(d.Language.Confidence)})";
        }

        if (d.Department is not null)
        {
            yield return $"department {d.Department.Value.Name} ({AiTriage.Pct(d.Department.Confidence)})";
        }

        if (d.Team is not null)
        {
            yield return $"team {d.Team.Value.Name} ({AiTriage.Pct(d.Team.Confidence)})";
        }
    }

    private async Task<Result> ApplyAsync(
        IServiceProvider sp, SupportSession session, AiTriageDecision d, CancellationToken ct)
    {
        var outcome = new Result();
        var applied = new List<string>();
        var kept = new List<string>(); // above the bar, not applied: earlier values win

        var sessionId = session.SessionId;
        var conversations = sp.GetRequiredService<ConversationService>();

        // Labels: ChangeLabelAsync may itself refuse past the site maximum — that is the
        // conversation's word, not an error of the classification.
        foreach (var label in d.Labels)
        {
            var result = await conversations.ChangeLabelAsync(
                sessionId, "add", label.Value, null, ct);
            if (result == ConversationService.LabelOutcome.Changed)
            {
                applied.Add($"label {label.Value} ({AiTriage.Pct(label.Confidence)})");
            }
            else if (result == ConversationService.LabelOutcome.TooLong)
            {
                kept.Add($"label {label.Value}: the conversation carries as many labels as fit");
            }
        }

        // Priority: only while none is set. A later run sees the priority it set itself,
        // so repeated events and reruns never pile a second priority on top.
        if (d.Priority is not null)
        {
            // The effective priority is read from the session loaded at the start of the run, so a
            // change an agent makes during the provider call is not seen here; SetPriorityAsync's
            // Changed flag is the only check after that.
            var current = ConversationState.EffectivePriority(session);
            if (current == "none")
            {
                var set = await conversations.SetPriorityAsync(sessionId, d.Priority.Value, null, ct);
                if (set.Changed)
                {
                    applied.Add($"priority {d.Priority.Value} ({AiTriage.Pct(d.Priority.Confidence)})");
                }
            }
            else if (current != d.Priority.Value)
            {
                kept.Add($"priority {d.Priority.Value} ({AiTriage.Pct(d.Priority.Confidence)}) not applied: kept {current}, set earlier");
            }
        }

        // Unit: only while none is set.
        if (d.Department is not null)
        {
            var dept = d.Department.Value;
            // A DepartmentId of zero or below counts as unset.
            if (session.DepartmentId <= 0)
            {
                if (await conversations.SetDepartmentAsync(sessionId, dept.Id, ct))
                {
                    applied.Add($"department {dept.Name} ({AiTriage.Pct(d.Department.Confidence)})");
                    await sp.GetRequiredService<AuditLogService>().RecordAsync(
                        AuthorId, "conversation.department", sessionId.ToString(), dept.Name, null, ct);
                }
            }
            else if (session.DepartmentId != dept.Id)
            {
                kept.Add($"department {dept.Name} ({AiTriage.Pct(d.Department.Confidence)}) not applied: kept the department chosen earlier");
            }
        }

        // Teams are optional on a site: without a team repository the team pick is ignored
        // silently.
        if (d.Team is not null && sp.GetService<ITeamRepository>() is { } teams)
        {
            var team = d.Team.Value;
            if (session.TeamId is null)
            {
                if (await teams.SetConversationTeamAsync(sessionId, team.Id, ct))
                {
                    applied.Add($"team {team.Name} ({AiTriage.Pct(d.Team.Confidence)})");
                    await sp.GetRequiredService<AuditLogService>().RecordAsync(
                        AuthorId, "conversation.team", sessionId.ToString(), team.Name, null, ct);
                }
            }
            else if (session.TeamId != team.Id)
            {
                kept.Add($"team {team.Name} ({AiTriage.Pct(d.Team.Confidence)}) not applied: kept the team chosen earlier");
            }
        }

        // Sentiment and language are one conversation attribute each. Earlier values win
        // here too, and keys that are not defined on the site are created first.
        var automation = sp.GetRequiredService<IAutomationRepository>();
        // Read again here rather than reusing the marker read, so values written since the run
        // began are respected.
        var existing = await automation.GetConversationAttributesAsync(sessionId, ct);

        var changes = new Dictionary<string, (string Value, double? Confidence)>();
        Track("ai_sentiment", d.Sentiment, "sentiment");
        Track("ai_language", d.Language, "language");

        if (changes.Count > 0)
        {
            // Definitions are created before values are written so the attributes show under a
            // known key; a failed definition write is swallowed and the values are still written.
            await EnsureDefinitionsAsync(sp, changes.Keys, ct);
            await automation.SetConversationAttributesAsync(sessionId, changes, ct);
        }

        if (applied.Count > 0)
        {
            outcome.Status = "applied";
            outcome.Lines.Add("applied: " + string.Join("; ", applied) + ".");
        }
        else if (kept.Count > 0 || !d.IsEmpty)
        {
            // The classifier had things to say; none of them changed a thing because an
            // agent or an earlier rule set the value first — worth recording for Test run.
            outcome.Status = "nothing";
            outcome.Lines.Add("changed nothing.");
        }

        if (kept.Count > 0)
        {
            outcome.Lines.Add("Kept: " + string.Join("; ", kept) + ".");
        }

        // Only the dropped items had content; the line keeps the note from starting with "Not
        // used" directly after the prefix.
        if (outcome.Lines.Count == 0 && d.Dropped.Count > 0)
        {
            outcome.Lines.Add("changed nothing.");
        }

        return outcome;

        // An existing value wins: a different one is reported as kept, the same one is
        // left alone. A missing value is queued for writing and reported as applied.
        void Track(string key, AiTriagePick<string>? pick, string what)
        {
            if (pick is null)
            {
                return;
            }

            if (existing.TryGetValue(key, out var current))
            {
                if (!string.Equals(current, pick.Value, StringComparison.OrdinalIgnoreCase))
                {
                    kept.Add($"{what} {pick.Value} ({AiTriage.Pct(pick.Confidence)}) not applied: kept {current}");
                }

                return;
            }

            // The confidence is not stored with the attribute; it only appears in the applied
            // line.
            changes[key] = (pick.Value, null);
            applied.Add($"{what} {pick.Value} ({AiTriage.Pct(pick.Confidence)})");
        }
    }

    /// <summary>
    /// Creates a definition for each attribute key the copilot is about to fill and the
    /// site has not defined yet: sentiment becomes a list with its standard values,
    /// language a text attribute.
    /// </summary>
    private async Task EnsureDefinitionsAsync(
        IServiceProvider sp, IEnumerable<string> keys, CancellationToken ct)
    {
        // Loading, growing and saving the whole list is not atomic, so two runs adding keys at
        // once could each save a list missing the other's key; the lock serialises this within the
        // process.
        await _definitionsLock.WaitAsync(ct);
        try
        {
            var settings = sp.GetRequiredService<ISettingsRepository>();
            var definitions = ContactAttributes.Parse(
                await settings.LoadSettingAsync("Conversations.AttributeDefinitions", ct));
            var changed = false;

            foreach (var key in keys)
            {
                // At thirty definitions no new one is added; the value is still written by the
                // caller without a definition.
                if (definitions.Any(d => d.Key == key) || definitions.Count >= 30)
                {
                    continue;
                }

                definitions.Add(key == "ai_sentiment"
                    ? new AttributeDefinition
                    {
                        Key = key,
                        Label = "Sentiment (AI)",
                        Type = "list",
                        Options = AiTriage.Sentiments.ToList()
                    }
                    : new AttributeDefinition
                    {
                        Key = key,
                        Label = "Language (AI)",
                        Type = "text"
                    });
                changed = true;
            }

            if (changed)
            {
                await settings.SaveSettingAsync(
                    "Conversations.AttributeDefinitions",
                    ContactAttributes.Serialize(definitions), ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed definition write is logged and never fails the run.
            _logger.LogWarning(ex, "Could not define the AI triage conversation attributes");
        }
        finally
        {
            _definitionsLock.Release();
        }
    }

    /// <summary>
    /// The conversation as the classifier reads it: customer and agent messages
    /// oldest first, with the conversation's own first question as the customer's
    /// opening when nothing else was recorded, and the triggering message appended
    /// when the read does not contain it yet.
    /// </summary>
    private static async Task<List<TranscriptLine>> TranscriptAsync(
        IServiceProvider sp, SupportSession session, string messageText, CancellationToken ct)
    {
        var messages = await sp.GetRequiredService<IMessageRepository>()
            .GetBySessionIdAsync(session.SessionId, MaxTranscriptMessages, ct);

        var lines = CopilotTranscripts.FromMessages(messages ?? [], session);

        // The first question kept on the session row is the only customer text such a
        // conversation has.
        if (lines.Count == 0 && !string.IsNullOrWhiteSpace(session.Question))
        {
            lines.Add(new TranscriptLine(TranscriptSpeaker.Customer, session.Question.Trim()));
        }

        // The job carries the text by value, so a just-written visitor message is read
        // even when it is not stored yet.
        if (!string.IsNullOrWhiteSpace(messageText)
            && !lines.Any(l => l.Speaker == TranscriptSpeaker.Customer && l.Text.Trim() == messageText.Trim()))
        {
            lines.Add(new TranscriptLine(TranscriptSpeaker.Customer, messageText.Trim()));
        }

        return lines;
    }

    private static async Task<AiTriageInput> InputAsync(
        IServiceProvider sp, List<TranscriptLine> transcript, AiTriageSettings settings, CancellationToken ct)
    {
        // The site's labels, narrowed to the rule's allowed set when it has one.
        var labels = (await sp.GetRequiredService<IConversationRepository>().GetLabelsAsync(ct))
            .Select(l => l.Name)
            .ToList();
        if (settings.Labels.Count > 0)
        {
            // Case-insensitive match against the rule's list, but the site's own spelling is what
            // the classifier is offered.
            labels = labels.Where(l => settings.Labels.Contains(l, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        var departments = settings.Wants("department")
            ? (await sp.GetRequiredService<IDepartmentRepository>().GetAllAsync(ct))
                .Select(d => new AiTriageChoice(d.DepartmentId, d.DepartmentName)).ToList()
            : [];

        var teams = settings.Wants("team") && sp.GetService<ITeamRepository>() is { } teamRepository
            ? (await teamRepository.GetAllAsync(ct))
                .Select(t => new AiTriageChoice(t.Team.TeamId, t.Team.Name)).ToList()
            : [];

        return new AiTriageInput
        {
            Transcript = transcript,
            Labels = labels,
            Departments = departments,
            Teams = teams,
            Settings = settings
        };
    }

    /// <summary>
    /// Writes this rule's marker attribute. Without <paramref name="overwrite"/> it only
    /// writes when the key is missing — the pending claim. With overwrite it always
    /// writes — the terminal status of the conversation's own run. False means the key
    /// was already there or the write failed. Cancellation is not swallowed.
    /// </summary>
    private async Task<bool> TrySetMarkerAsync(
        IAutomationRepository automation, int sessionId, string marker, string value, CancellationToken ct,
        bool overwrite = false)
    {
        try
        {
            // Without overwrite, an existing key of any value, including "pending", blocks the
            // write and returns false.
            if (!overwrite && (await automation.GetConversationAttributesAsync(sessionId, ct)).ContainsKey(marker))
            {
                return false;
            }

            await automation.SetConversationAttributesAsync(
                sessionId, new Dictionary<string, (string Value, double? Confidence)> { [marker] = (value, null) }, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed marker write never fails the caller.
            _logger.LogInformation(ex,
                "AI triage marker {Marker} on conversation {SessionId} was not written", marker, sessionId);
            return false;
        }
    }

    /// <summary>
    /// Removes the "pending" claim after a failed provider call, so a later trigger
    /// can retry. Best effort: a failure is only logged.
    /// </summary>
    private async Task ClearMarkerAsync(
        IAutomationRepository automation, int sessionId, string marker, CancellationToken ct)
    {
        try
        {
            await automation.SetConversationAttributesAsync(
                sessionId, new Dictionary<string, (string Value, double? Confidence)> { [marker] = (null!, null) }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex,
                "Could not release the AI triage marker on conversation {SessionId}", sessionId);
        }
    }

    private AiTriageOutcome Skip(AiTriageJob job, string reason)
    {
        _logger.LogInformation(
            "AI triage of conversation {SessionId} skipped: {Reason}", job.SessionId, reason);
        return new AiTriageOutcome("skipped", reason);
    }

    private static async Task AuditAsync(
        IServiceProvider sp, AiTriageJob job, string details, CancellationToken ct)
    {
        if (sp.GetService<AuditLogService>() is not { } audit)
        {
            return;
        }

        // A run with no actor is recorded under AuthorId, the same name used for the department
        // and team entries.
        var actor = string.IsNullOrWhiteSpace(job.Actor) ? AuthorId : job.Actor!;
        await audit.RecordAsync(
            actor, "ai.triage", job.SessionId.ToString(),
            Clamp((job.RuleName is null ? "" : job.RuleName + ": ") + details, 2000), null, ct);
    }

    private static string Clamp(string value, int max) =>
        value.Length <= max ? value : value[..max];

    /// <summary>
    /// How long the provider call gets before it is given up as failed.
    /// </summary>
    private static readonly TimeSpan ProviderTimeout = TimeSpan.FromSeconds(45);

    private sealed class Result
    {
        public string Status = "nothing";
        public List<string> Lines { get; } = [];
    }
}
