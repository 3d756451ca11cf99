/*
 * Generates a one-sentence summary and a short tag list for a chat session by sending its
 * transcript to a chatbot service and saving the parsed reply onto the session record.
 * EnqueueSummary schedules the work in the background, capped by a shared counter of pending jobs
 * and a single-slot semaphore so summaries run one at a time. SummariseAsync loads the session and
 * its messages in a new DI scope, builds a prompt, calls the chatbot, and saves the result.
 * ParseSummaryReply turns the model's free-form text into a summary and a normalised tag string.
 * Errors inside SummariseAsync are logged and reported as false rather than thrown.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.Interfaces;
using SelriTo.Core.AI;
using SelriTo.Core.Licensing;

namespace SelriTo.Infrastructure.AI
{
    public class SessionSummaryService
    {
        private const int MaxConcurrentSummaries = 1;
        private const int MaxQueuedSummaries = 50;
        /// <summary>
        /// Counts jobs accepted but not yet finished, whether waiting or running; it is shared
        /// across threads, so it is only changed through Interlocked.
        /// </summary>
        private int _queuedSummaries;
        /// <summary>
        /// With one slot, queued summaries run strictly one after another.
        /// </summary>
        private readonly SemaphoreSlim _summarySlots = new(MaxConcurrentSummaries, MaxConcurrentSummaries);
        private readonly IServiceProvider _services;
        private readonly IChatbotService _chatbot;
        private readonly ChatbotConfig _config;
        private readonly ILogger<SessionSummaryService> _logger;
        private readonly IFeatureGate _gate;

        public SessionSummaryService(
            IServiceProvider services,
            ChatbotConfig config,
            ILogger<SessionSummaryService> logger,
            IChatbotService? chatbot = null,
            IFeatureGate? gate = null)
        {
            _services = services;
            _config   = config;
            _logger   = logger;
            // Stored even when null; IsEnabled checks for null, so every entry point bails out
            // before this field is used.
            _chatbot  = chatbot!;
            _gate     = gate!;
        }

        /// <summary>
        /// A missing feature gate counts as allowed, and a null chatbot always disables the
        /// service.
        /// </summary>
        public bool IsEnabled => _config.Enabled
            && _chatbot is not null
            && (_gate?.IsEnabled(PaidFeature.AiResponses) ?? true);

        public void EnqueueSummary(int sessionId)
        {
            if (!IsEnabled || sessionId <= 0) return;

            // Increments first and then checks, so two racing callers cannot both slip past the
            // limit: with 50 pending, the next call reaches 51, undoes its increment and returns.
            if (Interlocked.Increment(ref _queuedSummaries) > MaxQueuedSummaries)
            {
                Interlocked.Decrement(ref _queuedSummaries);
                _logger.LogWarning("Auto-summary queue is full; skipping session {SessionId}", sessionId);
                return;
            }

            // Fire-and-forget: the task is discarded, and SummariseAsync catches its own
            // exceptions.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _summarySlots.WaitAsync(CancellationToken.None);
                    try
                    {
                        await SummariseAsync(sessionId, CancellationToken.None);
                    }
                    finally
                    {
                        _summarySlots.Release();
                    }
                }
                finally
                {
                    // Sits in the outer finally so the pending count drops even if the wait or the
                    // summary throws; otherwise the queue would eventually appear full forever.
                    Interlocked.Decrement(ref _queuedSummaries);
                }
            });
        }

        public async Task<bool> SummariseAsync(int sessionId, CancellationToken ct)
        {
            if (!IsEnabled || sessionId <= 0) return false;

            try
            {
                // Repositories come from a fresh scope, so each run gets its own instances, which
                // are disposed when the method returns.
                using var scope = _services.CreateScope();
                var sessions = scope.ServiceProvider.GetRequiredService<ISessionRepository>();
                var messages = scope.ServiceProvider.GetRequiredService<IMessageRepository>();

                var session = await sessions.GetByIdAsync(sessionId, ct);
                if (session is null) return false;
                var existing = await messages.GetBySessionIdAsync(sessionId, ct: ct);

                if (existing == null || existing.Count == 0) return false;

                var sb = new StringBuilder();
                foreach (var m in existing)
                {
                    var who = string.IsNullOrEmpty(m.Sender) ? "speaker" : m.Sender;
                    sb.Append(who).Append(": ").AppendLine((m.Text ?? m.Html ?? "").Trim());
                    // The size check runs after appending, so the transcript can exceed 8,192
                    // characters by up to one whole message.
                    if (sb.Length > 8_192) break;
                }

                var prompt = "You are summarising a support chat transcript. "
                           + "Reply in this exact format and nothing else:\n"
                           + "SUMMARY: <one sentence, max 28 words, plain ASCII>\n"
                           + "TAGS: <3 to 5 short, lowercase tags separated by commas; no hashtags>\n"
                           + "Transcript:\n" + sb;

                var request = new ChatbotRequest
                {
                    Messages     = new() { new ChatbotMessage { Role = ChatbotRole.User, Content = prompt } },
                    SystemPrompt = "You write concise customer-support session metadata.",
                    Model        = _config.Model,
                    Feature      = "session_summary",
                    Temperature  = 0.2f,
                    MaxTokens    = 200,
                };

                var response = await _chatbot.SendMessageAsync(request, ct);
                var raw = response.Content ?? "";

                var (summary, tags) = ParseSummaryReply(raw);
                if (string.IsNullOrWhiteSpace(summary) && string.IsNullOrWhiteSpace(tags))
                    return false;

                // Limits are 500 characters for the summary and 200 for tags; a field whose parsed
                // value is blank keeps its old stored value.
                if (!string.IsNullOrWhiteSpace(summary))
                    session.SessionData = summary.Length > 500 ? summary[..500] : summary;

                if (!string.IsNullOrWhiteSpace(tags))
                    session.Tags = tags.Length > 200 ? tags[..200] : tags;

                await sessions.UpdateAsync(session, ct);
                _logger.LogInformation("Session {SessionId} auto-summarised", sessionId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Auto-summary failed for session {SessionId}", sessionId);
                return false;
            }
        }

        // Parses the two "SUMMARY:" / "TAGS:" lines. Tolerant of markdown bullets,
        // missing colon spacing, and free-form prose — falling back to the first
        // non-empty line as the summary when no labels are present.
        internal static (string summary, string tags) ParseSummaryReply(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return ("", "");

            var lines = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            string summary = "", tags = "";

            foreach (var line in lines)
            {
                // Strips leading bullets and headings, e.g. "- TAGS: a, b" becomes "TAGS: a, b";
                // if a label appears twice, the later line wins.
                var l = line.Trim().TrimStart('*', '-', ' ', '#');
                if (l.StartsWith("SUMMARY:", StringComparison.OrdinalIgnoreCase))
                    summary = l["SUMMARY:".Length..].Trim().Trim('"');
                else if (l.StartsWith("TAGS:", StringComparison.OrdinalIgnoreCase))
                    tags = l["TAGS:".Length..].Trim().Trim('"');
            }

            // With no labels found, the first line of the raw reply becomes the summary; only
            // quotes and whitespace are trimmed from it, not bullets.
            if (string.IsNullOrWhiteSpace(summary) && string.IsNullOrWhiteSpace(tags))
                summary = raw.Trim().Split('\n')[0].Trim().Trim('"');

            if (!string.IsNullOrWhiteSpace(tags))
            {
                // Normalises tags, e.g. "#Billing, Refund ,, x" gives "billing, refund, x"; tags
                // of 30 or more characters are dropped and at most five are kept.
                tags = string.Join(", ",
                    tags.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => t.Trim().Trim('#').ToLowerInvariant())
                        .Where(t => t.Length > 0 && t.Length < 30)
                        .Take(5));
            }

            return (summary, tags);
        }
    }
}
