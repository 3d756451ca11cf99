/*
 * Turns resolved support conversations, or a set of content gaps, into pending FAQ suggestions
 * stored for an agent to review. GenerateAsync collects up to a capped number of sessions across
 * the tag queries, builds transcripts with CopilotTranscripts, scrubs known names from both the
 * transcript and the model's output, skips questions that match an existing title, and stores the
 * rest. Each stored question is added to the title list, so a repeat later in the same run is also
 * skipped. DraftFromGapsAsync stores one drafted entry and reports a matching title rather than
 * refusing it.
 */
using System.Text.Json;
using SelriTo.Core.AI;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.HelpCenter;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.AI;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services.Ai;

/// <summary>
/// Proposes FAQ entries from resolved support conversations and from the content gaps
/// customers hit. Every proposal is a pending <see cref="FaqSuggestion"/> for an agent
/// to review.
///
/// Pipeline: fetch → PII-scrub → generate → dedupe → queue.
/// </summary>
public sealed class FaqGenerationService
{
    public const int DefaultMaxConversations = 20;
    public const int MaxConversationsPerRun = 100;

    /// <summary>
    /// Messages read per conversation, so one long chat does not make the request too large.
    /// </summary>
    public const int MaxMessagesPerConversation = 60;

    private readonly ISessionRepository _sessions;
    private readonly IMessageRepository _messages;
    private readonly IHelpCenterRepository _helpCenter;
    private readonly IAiCopilotRepository _repo;
    private readonly IUserRepository _users;
    private readonly ILogger<FaqGenerationService> _logger;

    public FaqGenerationService(ISessionRepository sessions, IMessageRepository messages,
        IHelpCenterRepository helpCenter, IAiCopilotRepository repo, IUserRepository users,
        ILogger<FaqGenerationService> logger)
    {
        _sessions = sessions;
        _messages = messages;
        _helpCenter = helpCenter;
        _repo = repo;
        _users = users;
        _logger = logger;
    }

    public sealed record GenerateResult(int ConversationsRead, int Proposed, int SkippedDuplicates, int Failed,
        IReadOnlyList<FaqSuggestion> Suggestions);

    /// <summary>Resolved conversations in the window → proposed FAQ entries.</summary>
    /// <param name="labels">
    /// Conversation tags that scope the run (OR'd).
    /// Empty means every resolved conversation in the window.
    /// </param>
    public async Task<GenerateResult> GenerateAsync(CopilotService copilot, DateTime fromUtc, DateTime toUtc,
        IReadOnlyList<string> labels, int maxConversations, string createdBy, CancellationToken ct)
    {
        // A zero or negative request falls back to the default before clamping: 0 gives 20, 250
        // gives 100, 7 stays 7.
        var max = Math.Clamp(maxConversations <= 0 ? DefaultMaxConversations : maxConversations, 1, MaxConversationsPerRun);

        var sessions = new Dictionary<int, SupportSession>();
        // With no labels this is a one-element array holding null, so exactly one query runs with
        // a null Tag.
        foreach (var label in labels.Count == 0 ? new string[1] : labels.ToArray())
        {
            var batch = await _sessions.QueryConversationsAsync(new ConversationQuery
            {
                Start = fromUtc,
                End = toUtc,
                Status = "resolved",
                Tag = label,
                Sort = "newest",
                MaxResults = max
            }, ct);
            // TryAdd keys by SessionId, so a conversation carrying several requested tags is kept
            // once; the cap spans all labels, so earlier labels can fill it before later ones add
            // anything.
            foreach (var s in batch) if (sessions.Count < max) sessions.TryAdd(s.SessionId, s);
        }

        var existing = await ExistingTitlesAsync(ct);

        var proposed = new List<FaqSuggestion>();
        // ConversationsRead in the result is sessions.Count, which includes conversations skipped
        // below for lacking a customer or agent turn.
        int skipped = 0, failed = 0;

        foreach (var session in sessions.Values)
        {
            ct.ThrowIfCancellationRequested();

            var messages = await _messages.GetBySessionIdAsync(session.SessionId, MaxMessagesPerConversation, ct);
            var lines = CopilotTranscripts.FromMessages(messages, session);
            if (!lines.Any(l => l.Speaker == TranscriptSpeaker.Customer) ||
                !lines.Any(l => l.Speaker == TranscriptSpeaker.Agent))
                continue; // Nothing to learn from an abandoned ticket or a pure bot chat.

            var names = await KnownNamesAsync(session, messages, ct);
            // The record copy replaces only Text, so each line keeps its speaker.
            var scrubbed = lines.Select(l => l with { Text = PiiScrubber.Scrub(l.Text, names) }).ToList();

            IReadOnlyList<FaqEntry> entries;
            // Only HTTP, timeout and JSON failures are counted and skipped, and only while the
            // caller has not cancelled; a real cancellation or any other exception ends the whole
            // run.
            try
            {
                entries = await copilot.FaqFromConversationAsync(scrubbed, ct);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException) && !ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "FAQ generation failed for conversation {SessionId}", session.SessionId);
                failed++;
                continue;
            }

            foreach (var entry in entries)
            {
                // Names must not slip in via the model's own rewriting either.
                var question = Clip(PiiScrubber.Scrub(entry.Question, names), 300);
                // Questions are cut to 300 characters and answers to 200,000, taking the leading
                // part.
                var answer = Clip(PiiScrubber.Scrub(entry.Answer, names), 200_000);
                // FindDuplicate returns the index of a matching title, or a negative number when
                // none matches.
                if (FaqDeduplicator.FindDuplicate(question, existing) >= 0)
                {
                    skipped++;
                    continue;
                }

                var suggestion = await _repo.AddFaqAsync(new FaqSuggestion
                {
                    Question = question,
                    Answer = answer,
                    Status = "pending",
                    Source = "conversations",
                    SessionIds = session.SessionId.ToString(),
                    CreatedBy = createdBy,
                    CreatedAt = DateTime.UtcNow
                }, ct);

                // Adding the stored question here lets a second conversation producing the same
                // question be counted as a duplicate.
                existing.Add(question);
                proposed.Add(suggestion);
            }
        }

        return new GenerateResult(sessions.Count, proposed.Count, skipped, failed, proposed);
    }

    /// <summary>
    /// Content gaps → one FAQ proposal, and the gaps marked as acted on.
    /// </summary>
    public async Task<(FaqSuggestion? Suggestion, string? DuplicateOf)> DraftFromGapsAsync(CopilotService copilot,
        IReadOnlyList<AiContentGap> gaps, string createdBy, CancellationToken ct)
    {
        var questions = gaps.Select(g => g.Question).Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList();
        var entry = await copilot.DraftFromQuestionsAsync(questions, ct);
        // With no draft nothing is stored and the gaps are left unmarked.
        if (entry is null) return (null, null);

        // No known names are passed here, so only the scrubber's own matching applies.
        var question = Clip(PiiScrubber.Scrub(entry.Question, null), 300);

        var existing = await ExistingTitlesAsync(ct);
        var dup = FaqDeduplicator.FindDuplicate(question, existing);

        // The suggestion is stored even when a duplicate exists; the caller learns of it through
        // DuplicateOf.
        var suggestion = await _repo.AddFaqAsync(new FaqSuggestion
        {
            Question = question,
            Answer = Clip(PiiScrubber.Scrub(entry.Answer, null), 200_000),
            Status = "pending",
            Source = "content_gap",
            Occurrences = gaps.Count,
            CreatedBy = createdBy,
            CreatedAt = DateTime.UtcNow
        }, ct);

        // The gaps are linked to the new suggestion's id only after it has been stored.
        await _repo.MarkContentGapsAsync(gaps.Select(g => g.AiContentGapId).ToList(),
            suggestion.FaqSuggestionId, false, ct);

        // The second value is the matching existing title, or null when FindDuplicate found none.
        return (suggestion, dup >= 0 ? existing[dup] : null);
    }

    /// <summary>Titles an agent would tell apart: help center articles plus pending/accepted suggestions.</summary>
    private async Task<List<string>> ExistingTitlesAsync(CancellationToken ct)
    {
        var titles = new List<string>();
        // Reads up to 5000 articles per portal and adds each title.
        foreach (var portal in await _helpCenter.GetPortalsAsync(ct))
        foreach (var a in await _helpCenter.ListArticlesAsync(new HelpCenterArticleFilter(portal.PortalId, null, null, null, false, null, 5000), ct))
            titles.Add(a.Title);

        // Reads up to 1000 suggestions; rejected ones are left out, so a question rejected before
        // can be proposed again.
        titles.AddRange((await _repo.ListFaqAsync(null, 1000, ct))
            .Where(f => f.Status != "rejected")
            .Select(f => f.Question));
        return titles;
    }

    /// <summary>Names that must not leak into copilot input: the customer, agents seen in the thread.</summary>
    private async Task<List<string>> KnownNamesAsync(SupportSession session, IReadOnlyList<SupportMessage> messages, CancellationToken ct)
    {
        var names = new List<string> { session.DisplayName, session.Email };
        foreach (var m in messages)
        {
            names.Add(m.Sender);
            // The customer's own id is not added as a name; other senders' ids are, since they may
            // be agent logins.
            if (!string.IsNullOrEmpty(m.SenderId) && m.SenderId != session.CustomerId) names.Add(m.SenderId);
        }

        // At most ten distinct non-customer sender ids are looked up, which keeps user lookups to
        // ten per conversation.
        foreach (var sender in messages.Select(m => m.SenderId).Where(id => !string.IsNullOrEmpty(id) && id != session.CustomerId).Distinct().Take(10))
        {
            try
            {
                var user = await _users.GetSampleUserByLoginAsync(sender!, ct);
                if (user is not null) names.Add(user.NickName);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed lookup just leaves the scrubber to match on the login.
            }
        }
        return names;
    }

    /// <summary>
    /// Strings already within the limit are returned as they are; longer ones keep their first max
    /// characters.
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];
}
