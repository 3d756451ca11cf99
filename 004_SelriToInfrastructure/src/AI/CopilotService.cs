/*
 * CopilotService turns agent requests into chatbot calls: composing, summarising, translating,
 * detecting the visitor's language, and drafting FAQ entries from transcripts or unanswered
 * questions. Each public method makes a fresh nonce, has CopilotPrompts build a request with it,
 * and sends it through the shared chatbot provider. Text results go through SendAsync, which hands
 * the same nonce to CleanOutput with a 4000 limit. The FAQ methods use SendRawAsync instead and
 * parse the raw reply with ParseFaqEntries.
 */
using SelriTo.Core.AI;

namespace SelriTo.Infrastructure.AI;

/// <summary>Chat-engine copilot: composes/summarises/translates agent messages with the
/// transcript as context. Reuses the configured chatbot provider.</summary>
public sealed class CopilotService
{
    private readonly IChatbotService _chatbot;
    private readonly ChatbotConfig _config;
    private readonly KnowledgeBaseService? _kb;

    public CopilotService(IChatbotService chatbot, ChatbotConfig config, KnowledgeBaseService? kb = null)
    {
        _chatbot = chatbot;
        _config = config;
        _kb = kb;
    }

    public string ProviderName => _chatbot.ProviderName;

    public async Task<string> ComposeAsync(CopilotAction action, string? draft,
        IReadOnlyList<TranscriptLine> context, string? targetLanguage, CancellationToken ct)
    {
        // A new nonce per call; the same value is given to both the prompt builder and the output
        // cleaner, so the two must never be mixed across calls.
        var nonce = CopilotPrompts.NewNonce();
        var request = CopilotPrompts.Compose(action, draft, context, targetLanguage, nonce);
        return await SendAsync(request, nonce, ct);
    }

    public async Task<string> SummarizeAsync(IReadOnlyList<TranscriptLine> transcript,
        string? language, CancellationToken ct)
    {
        var nonce = CopilotPrompts.NewNonce();
        return await SendAsync(CopilotPrompts.Summarize(transcript, language, nonce), nonce, ct);
    }

    public async Task<string> TranslateAsync(string text, string? targetLanguage, CancellationToken ct)
    {
        var nonce = CopilotPrompts.NewNonce();
        return await SendAsync(CopilotPrompts.Translate(text, targetLanguage, nonce), nonce, ct);
    }

    /// <summary>Detects the visitor's language from their messages: a supported code, or null
    /// when it can't tell (caller keeps the current language).</summary>
    public async Task<string?> DetectLanguageAsync(IEnumerable<string> customerMessages,
        CancellationToken ct)
    {
        var nonce = CopilotPrompts.NewNonce();
        var output = await SendAsync(
            CopilotPrompts.DetectLanguage(customerMessages, nonce), nonce, ct);
        // ParseDetection maps the cleaned reply to a language code, or null when the reply can't
        // be used.
        return AiLanguages.ParseDetection(output);
    }

    /// <summary>Drafts candidate FAQ entries from a handled conversation.</summary>
    public async Task<IReadOnlyList<FaqEntry>> FaqFromConversationAsync(
        IReadOnlyList<TranscriptLine> transcript, CancellationToken ct)
    {
        var nonce = CopilotPrompts.NewNonce();
        var output = await SendRawAsync(
            CopilotPrompts.FaqFromConversation(transcript, nonce), ct);
        // At most two entries are kept from the parsed reply.
        return CopilotPrompts.ParseFaqEntries(output, max: 2);
    }

    /// <summary>Drafts one FAQ entry (Q + A) from unanswered visitor questions, grounded in the
    /// knowledge base when it has relevant content. Read-only — never writes the knowledge base.</summary>
    public async Task<FaqEntry?> DraftFromQuestionsAsync(
        IReadOnlyList<string> questions, CancellationToken ct)
    {
        string? context = null;
        // With no knowledge base, or an empty one, context stays null and the prompt is built
        // without grounding text.
        if (_kb is { HasContent: true })
        {
            // Only the first five questions form the query, joined by spaces; for example
            // ["refund?", "shipping time?"] becomes "refund? shipping time?". At most three hits
            // are kept, each rendered as a source line plus text and separated by "---".
            var hits = _kb.Retrieve(string.Join(" ", questions.Take(5)), topK: 3);
            if (hits.Count > 0)
                context = string.Join("\n---\n", hits.Select(s =>
                    $"[Source: {s.Source}]\n{s.Text}"));
        }
        var nonce = CopilotPrompts.NewNonce();
        var output = await SendRawAsync(
            CopilotPrompts.DraftFromQuestions(questions, context, nonce), ct);
        // ParseFaqEntries is capped at one; FirstOrDefault yields null when nothing usable was
        // parsed.
        return CopilotPrompts.ParseFaqEntries(output, max: 1).FirstOrDefault();
    }

    private async Task<string> SendAsync(ChatbotRequest request, string nonce, CancellationToken ct)
        => CopilotPrompts.CleanOutput(await SendRawAsync(request, ct), nonce, 4000);

    private async Task<string> SendRawAsync(ChatbotRequest request, CancellationToken ct)
    {
        // Fills in the configured model only when the prompt builder left it unset; this changes
        // the passed request object.
        request.Model ??= _config.Model;
        var response = await _chatbot.SendMessageAsync(request, ct);
        // A null reply becomes an empty string, so the cleaner and parsers never receive null.
        return response.Content ?? "";
    }
}
