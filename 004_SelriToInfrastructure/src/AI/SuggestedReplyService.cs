/*
 * Drafts up to three short replies a live agent could send in a chat session. SuggestAsync
 * resolves the message repository from a fresh DI scope and takes the last twelve messages. It
 * needs at least one message with text whose type is not BOT and whose sender is not agent; that
 * message's text also queries the knowledge base for two passages. The transcript and any passages
 * go to the chatbot service as one user-role prompt, and Parse filters the returned lines. A
 * disabled service, a non-positive session id or any exception yields an empty list.
 */
using SelriTo.Core.AI;
using SelriTo.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text;

namespace SelriTo.Infrastructure.AI;

public class SuggestedReplyService
{
    private readonly IServiceProvider _services;
    private readonly IChatbotService? _chatbot;
    private readonly ChatbotConfig _config;
    private readonly KnowledgeBaseService? _kb;
    private readonly ILogger<SuggestedReplyService> _logger;

    public SuggestedReplyService(IServiceProvider services, ChatbotConfig config, ILogger<SuggestedReplyService> logger,
        IChatbotService? chatbot = null, KnowledgeBaseService? kb = null)
    {
        _services = services;
        _config = config;
        _logger = logger;
        _chatbot = chatbot;
        _kb = kb;
    }

    /// <summary>
    /// SuggestAsync checks this first, which is why it can later use _chatbot with the
    /// null-forgiving operator.
    /// </summary>
    public bool IsEnabled => _config.Enabled && _chatbot != null;

    /// <summary>
    /// Returns up to 3 short reply drafts the live agent can send into this session.
    /// Never throws; returns an empty list on any failure (so the panel still loads).
    /// </summary>
    public async Task<IReadOnlyList<string>> SuggestAsync(int sessionId, CancellationToken ct)
    {
        if (!IsEnabled || sessionId <= 0) return Array.Empty<string>();

        try
        {
            // A per-call scope lets a repository registered as scoped be resolved here and
            // disposed when the method ends.
            using var scope = _services.CreateScope();
            var review = scope.ServiceProvider.GetRequiredService<IMessageRepository>();
            var messages = await review.GetBySessionIdAsync(sessionId, ct: ct);
            if (messages == null || messages.Count == 0) return Array.Empty<string>();

            // Last ~12 messages give the model enough context without paying for the whole thread.
            var recent = messages.TakeLast(12).ToList();
            // If every recent message is blank, a BOT message or from the agent (sender compared
            // case-insensitively), there is nothing to answer and no model call is made.
            var lastTalking = recent.LastOrDefault(m =>
                !string.IsNullOrWhiteSpace(m.Text) &&
                m.MsgType != "BOT" &&
                !string.Equals(m.Sender, "agent", StringComparison.OrdinalIgnoreCase));
            if (lastTalking == null) return Array.Empty<string>();   // nothing to respond to

            var sb = new StringBuilder();
            foreach (var m in recent)
            {
                // Blank senders are labelled "speaker" so each transcript line keeps the "name:
                // text" shape.
                var speaker = string.IsNullOrWhiteSpace(m.Sender) ? "speaker" : m.Sender;
                sb.Append(speaker).Append(": ").AppendLine(m.Text);
            }

            // Optional KB grounding so a suggestion can cite the same sources support relies on.
            var kb = string.Empty;
            if (_kb != null && _kb.HasContent)
            {
                // Only the newest visitor-side message is the query, and at most two passages are
                // appended.
                var hits = _kb.Retrieve(lastTalking.Text ?? string.Empty, 2);
                if (hits.Count > 0)
                {
                    kb = "\n\nRelevant reference material:\n" +
                         string.Join("\n---\n", hits.Select(s => $"[Source: {s.Source}]\n{s.Text}"));
                }
            }

            var prompt =
                "You are helping a customer support agent. Read the recent chat transcript and write THREE concise " +
                "reply suggestions the agent could send to the visitor. Each suggestion must be 1-2 sentences, " +
                "friendly but professional, plain ASCII. Reply EXACTLY in this format with one suggestion per line, " +
                "prefix each with '- ':\n" +
                "- <suggestion 1>\n- <suggestion 2>\n- <suggestion 3>\n\n" +
                "Transcript (most recent at the bottom):\n" + sb + kb;

            // Low temperature and a 250-token cap keep the output to three short drafts; Feature
            // tags this call as "suggest_replies".
            var resp = await _chatbot!.SendMessageAsync(new ChatbotRequest
            {
                SystemPrompt = "You draft short, helpful support replies.",
                Messages = new List<ChatbotMessage>
                {
                    new() { Role = ChatbotRole.User, Content = prompt }
                },
                Model = _config.Model,
                Feature = "suggest_replies",
                Temperature = 0.3f,
                MaxTokens = 250
            }, ct);

            return Parse(resp.Content);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Suggested-reply generation failed for session {SessionId}", sessionId);
            return Array.Empty<string>();
        }
    }

    // The LLM may not always honour the format - degrade gracefully by stripping bullet markers
    // and keeping non-empty lines.
    internal static IReadOnlyList<string> Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        // Splitting on '\n' can leave a trailing '\r' on each line; the Trim below removes it.
        var lines = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>();
        foreach (var line in lines)
        {
            // Example: the line "- \"Thanks for waiting!\"" becomes Thanks for waiting! after the
            // leading dash, space and surrounding quotes are removed.
            var trimmed = line.Trim()
                              .TrimStart('-', '*', '#', ' ')
                              .Trim()
                              .Trim('"');
            // Strip optional "Suggestion 1: " style prefixes.
            if (trimmed.StartsWith("suggestion", StringComparison.OrdinalIgnoreCase))
            {
                var colon = trimmed.IndexOf(':');
                // The prefix is cut only when text follows the colon, so "Suggestion 2: Sure
                // thing" becomes "Sure thing".
                if (colon >= 0 && colon < trimmed.Length - 1)
                    trimmed = trimmed[(colon + 1)..].Trim();
            }
            // Lines shorter than 4 characters (such as "ok") or longer than 280 are dropped.
            if (trimmed.Length is >= 4 and <= 280)
            {
                result.Add(trimmed);
                // Stops at three accepted lines even if the model returned more.
                if (result.Count >= 3) break;
            }
        }
        return result;
    }
}
