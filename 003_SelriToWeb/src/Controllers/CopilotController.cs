/*
 * Exposes AI helpers for one support session: rewriting or translating the agent's draft,
 * summarising the conversation, finding the customer's language, and translating messages in both
 * directions. Each session endpoint follows the same order. LoadAsync finds the session and checks
 * the caller's access, NotConfigured checks that a provider exists, Limit charges the per-agent
 * budget, and only then is CopilotService called inside RunAsync, which turns provider network,
 * timeout or JSON failures into a 503. The conversation language comes from the stored language
 * record, or else from the session's browser culture. Translations are stored with a direction and
 * a text hash, so TranslationsViewAsync can later match them to messages and fill in their message
 * ids.
 */
using System.Security.Claims;
using SelriTo.Core.AI;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Infrastructure.AI;
using SelriTo.Web.Services;
using SelriTo.Web.Services.Ai;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Every action needs an authenticated user; the paid actions also carry RequiresFeature, while
/// reads and manual language setting do not.
/// </summary>
[ApiController]
[Route("api/v1/copilot")]
[Authorize]
public class CopilotController : ControllerBase
{

    /// <summary>
    /// How many of the newest transcript lines Compose sends as context, for every action except
    /// grammar and translate.
    /// </summary>
    private const int ContextLines = 10;

    /// <summary>
    /// Caps provider calls in one TranslateMessages request: with 14 untranslated customer
    /// messages, ten are translated now and the other four on a later request.
    /// </summary>
    private const int MaxTranslationsPerRequest = 10;

    /// <summary>
    /// The message count passed to every transcript read here, so translating, summarising and the
    /// translation view all work over the same window of messages.
    /// </summary>
    private const int TranscriptWindow = 200;

    /// <summary>
    /// Null when no provider is registered; the constructor's default lets the controller be built
    /// anyway. Every `_copilot!` use below comes after a NotConfigured check.
    /// </summary>
    private readonly CopilotService? _copilot;

    private readonly IAiCopilotRepository _repo;

    private readonly ISessionRepository _sessions;

    private readonly IMessageRepository _messages;

    private readonly ConversationService _conversations;

    /// <summary>
    /// Shared per-agent budget, keyed by the caller's NameIdentifier claim in Limit.
    /// </summary>
    private readonly AgentAiRateLimiter _limiter;

    private readonly ILogger<CopilotController> _logger;

    public CopilotController(
        ISessionRepository sessions,
        IMessageRepository messages,
        ConversationService conversations,
        IAiCopilotRepository repo,
        AgentAiRateLimiter limiter,
        ILogger<CopilotController> logger,
        CopilotService? copilot = null)
    {
        _sessions = sessions;
        _messages = messages;
        _conversations = conversations;
        _repo = repo;
        _limiter = limiter;
        _logger = logger;
        _copilot = copilot;
    }

    /// <summary>
    /// What the Co-pilot controls show for this server: whether the
    /// feature is licensed here and whether an AI provider is configured.
    /// </summary>
    [HttpGet("status")]
    public IActionResult Status([FromServices] IFeatureGate gate)
    {
        // Needs no licence and calls no provider, so it answers on unlicensed or unconfigured
        // servers too. The languages are sorted by display name for a picker.
        return Ok(new
        {
            licensed = gate.IsEnabled(PaidFeature.AiCopilot),
            configured = _copilot is not null,
            provider = _copilot?.ProviderName,
            perMinute = _limiter.PerMinute,
            perDay = _limiter.PerDay,
            languages = AiLanguages.Names
                .OrderBy(kv => kv.Value)
                .Select(kv => new { code = kv.Key, name = kv.Value })
                .ToList(),
        });
    }

    /// <summary>Rewrite, grammar, friendly, professional or translate the
    /// text the agent has typed into the reply box (draft helper).</summary>
    [HttpPost("sessions/{id:int}/compose")]
    [RequiresFeature(PaidFeature.AiCopilot)]
    public async Task<IActionResult> Compose(
        int id,
        [FromBody] ComposeRequest? req,
        CancellationToken ct)
    {
        // A request sent without a JSON body binds to null here.
        if (req is null)
        {
            return BadRequest(new { message = "Request body is required." });
        }
        if (!CopilotPrompts.TryParseAction(req.Action, out var action))
        {
            return BadRequest(new { message = "action must be rewrite, grammar, friendly, professional, concise, expand, shorten or translate." });
        }
        // A null Text counts as empty. Trimming comes before both checks, so a draft of only
        // spaces is refused, and the 4000 limit counts trimmed characters.
        var text = (req.Text ?? "").Trim();
        if (text.Length == 0)
        {
            return BadRequest(new { message = "Write something in the reply box first." });
        }
        if (text.Length > 4000)
        {
            return BadRequest(new { message = "Drafts are limited to 4000 characters." });
        }

        // Composing needs Full access; a caller with lesser access gets 403 from LoadAsync.
        var (session, denied) = await LoadAsync(id, needFull: true, ct);
        if (denied is not null)
        {
            return denied;
        }

        // This check comes after the access check, so a missing session still returns 404 on a
        // server with no provider.
        if (NotConfigured() is { } unconfigured)
        {
            return unconfigured;
        }

        // Stays null for every action but translate, and the response echoes it as null.
        string? language = null;
        if (action == CopilotAction.Translate)
        {
            // Explicit target wins; otherwise translate into the language the
            // customer writes in (the worker's working language).
            language = string.IsNullOrWhiteSpace(req.Language)
                ? await KnownLanguageAsync(session!, ct)
                : AiLanguages.Normalize(req.Language);
            // Null when an explicit language is not recognised by Normalize, or when no stored
            // language or usable culture exists.
            if (language is null)
            {
                return Conflict(new
                {
                    message = "The customer's language is not known yet. Detect it or choose it first.",
                    code = "language_unknown",
                });
            }
        }

        // The budget is charged only after every cheap check has passed, so a refused request
        // spends nothing; one compose costs one unit.
        if (Limit(cost: 1) is { } tooFast)
        {
            return tooFast;
        }

        // Fixing grammar and translating do not need the conversation; the
        // other actions get the last lines of it (as plain lines — no
        // metadata leaves the server).
        bool needsContext = action is not CopilotAction.Grammar and not CopilotAction.Translate;
        IReadOnlyList<TranscriptLine>? context = null;
        if (needsContext)
        {
            var transcript = await TranscriptAsync(session!, ct);
            context = transcript.TakeLast(ContextLines).ToList();
        }

        // Inside RunAsync a provider failure becomes a 503, while a client cancellation still
        // propagates.
        return await RunAsync(async () =>
        {
            var output = await _copilot!.ComposeAsync(action, text, context, language, ct);
            return Ok(new { text = output, action = action.ToString(), language });
        });
    }

    /// <summary>Summarise the conversation for the agent taking over or the
    /// wrap-up notes.</summary>
    [HttpPost("sessions/{id:int}/summarize")]
    [RequiresFeature(PaidFeature.AiCopilot)]
    public async Task<IActionResult> Summarize(
        int id,
        [FromQuery] string? language,
        CancellationToken ct)
    {
        // A summary needs only read access (anything but None).
        var (session, denied) = await LoadAsync(id, needFull: false, ct);
        if (denied is not null)
        {
            return denied;
        }

        if (NotConfigured() is { } unconfigured)
        {
            return unconfigured;
        }

        var transcript = await TranscriptAsync(session!, ct);
        // An empty transcript returns an empty summary at once, with no rate charge and no
        // provider call.
        if (transcript.Count == 0)
        {
            return Ok(new { summary = "", empty = true });
        }

        if (Limit(cost: 1) is { } tooFast)
        {
            return tooFast;
        }

        return await RunAsync(async () =>
        {
            // The query language is passed on as given; unlike the other endpoints, it is not
            // normalised here.
            var summary = await _copilot!.SummarizeAsync(transcript, language, ct);
            return Ok(new { summary, empty = false });
        });
    }

    /// <summary>The conversation's language as known: detected language, the
    /// agent's correction, or the browser's culture.</summary>
    [HttpGet("sessions/{id:int}/language")]
    public async Task<IActionResult> GetLanguage(int id, CancellationToken ct)
    {
        // Only reads: no licence, provider or rate budget is involved.
        var (session, denied) = await LoadAsync(id, needFull: false, ct);
        if (denied is not null)
        {
            return denied;
        }

        var known = await _repo.GetLanguageAsync(id, ct);
        var fallback = AiLanguages.Normalize(session!.Culture);
        // A stored language wins over the browser culture. Source is "browser" only when the
        // culture fallback was used, and all three fields are null when neither exists.
        var code = known?.Language ?? fallback;
        return Ok(new
        {
            language = code,
            name = code is null ? null : AiLanguages.NameOf(code),
            source = known?.Source ?? (fallback is null ? null : "browser"),
        });
    }

    /// <summary>
    /// Correct (or set) the conversation's language.
    /// <c>{ "language": "de" }</c> sets it; <c>{ "detect": true }</c> runs
    /// detection on the customer's own words (one AI call).
    /// </summary>
    [HttpPost("sessions/{id:int}/language")]
    public async Task<IActionResult> SetLanguage(
        int id,
        [FromBody] LanguageRequest? req,
        [FromServices] IFeatureGate gate,
        CancellationToken ct)
    {
        if (req is null)
        {
            return BadRequest(new { message = "Request body is required." });
        }

        // Both setting and detecting the language need Full access.
        var (session, denied) = await LoadAsync(id, needFull: true, ct);
        if (denied is not null)
        {
            return denied;
        }

        // Manual setting sits outside any RequiresFeature attribute, so the licence is checked
        // inline below, on the detection path only.
        if (!req.Detect)
        {
            // Setting the language spends nothing beyond this one write.
            var language = AiLanguages.Normalize(req.Language);
            if (language is null)
            {
                return BadRequest(new { message = "Unknown language." });
            }
            // Recorded with source "agent", which GetLanguage and the translation view then
            // report.
            await _repo.SetLanguageAsync(id, language, "agent", ct);
            return Ok(new { language, name = AiLanguages.NameOf(language), source = "agent" });
        }

        // Detection calls the provider; keep that behind the licence.
        if (PaidFeatureResponse.Check(gate, PaidFeature.AiCopilot) is { } locked)
        {
            return locked;
        }

        if (NotConfigured() is { } needsKey)
        {
            return needsKey;
        }

        // Only the customer's lines feed detection; the agent's own replies are left out.
        var messages = await TranscriptAsync(session!, ct);
        var customerTexts = messages
            .Where(l => l.Speaker == TranscriptSpeaker.Customer)
            .Select(l => l.Text)
            .ToList();

        // No customer words: fall back to whatever the browser knew, without
        // inventing a language.
        if (customerTexts.Count == 0)
        {
            // This path stores the culture with source "browser", without a provider call or a
            // rate charge.
            var fallback = AiLanguages.Normalize(session!.Culture);
            if (fallback is null)
            {
                return Conflict(new
                {
                    message = "The customer has not written anything to detect a language from.",
                    code = "nothing_to_detect",
                });
            }
            await _repo.SetLanguageAsync(id, fallback, "browser", ct);
            return Ok(new { language = fallback, name = AiLanguages.NameOf(fallback), source = "browser" });
        }

        // Charged only on the path that really calls the provider.
        if (Limit(cost: 1) is { } tooFast)
        {
            return tooFast;
        }

        return await RunAsync(async () =>
        {
            // When the provider returns null, the browser culture is used instead, and that value
            // is then stored with source "detected" too.
            var detected = await _copilot!.DetectLanguageAsync(customerTexts, ct)
                ?? AiLanguages.Normalize(session!.Culture);
            if (detected is null)
            {
                return Conflict(new
                {
                    message = "The language could not be recognised. Choose it by hand.",
                    code = "language_unknown",
                });
            }
            await _repo.SetLanguageAsync(id, detected, "detected", ct);
            return Ok(new { language = detected, name = AiLanguages.NameOf(detected), source = "detected" });
        });
    }

    /// <summary>
    /// The translations the panel shows under messages, without translating
    /// anything (the panel asks for this on open; only the "translate into my
    /// language" action spends the provider).
    /// </summary>
    [HttpGet("sessions/{id:int}/translations")]
    public async Task<IActionResult> GetTranslations(
        int id,
        [FromQuery] string? language,
        CancellationToken ct)
    {
        // Read-only: no licence, provider call or rate charge.
        var (session, denied) = await LoadAsync(id, needFull: false, ct);
        if (denied is not null)
        {
            return denied;
        }

        // A missing or unknown language gives a null target, which TranslationsViewAsync treats as
        // "any target language".
        var target = AiLanguages.Normalize(language);
        var view = await TranslationsViewAsync(session!, target, ct);
        return Ok(view);
    }

    /// <summary>
    /// Translate the recent customer messages into the agent's language
    /// (display-only). Messages already translated into that language cost
    /// nothing.
    /// </summary>
    [HttpPost("sessions/{id:int}/translate-messages")]
    [RequiresFeature(PaidFeature.AiCopilot)]
    public async Task<IActionResult> TranslateMessages(
        int id,
        [FromBody] TranslateMessagesRequest? req,
        CancellationToken ct)
    {
        // Checked before any database work; a null body gives a null target and so a 400.
        var target = AiLanguages.Normalize(req?.Language);
        if (target is null)
        {
            return BadRequest(new { message = "language is required (the agent's language, e.g. en)." });
        }

        var (session, denied) = await LoadAsync(id, needFull: true, ct);
        if (denied is not null)
        {
            return denied;
        }

        if (NotConfigured() is { } unconfigured)
        {
            return unconfigured;
        }

        // Messages and stored translations are each read once, before the loop.
        var messages = await _messages.GetBySessionIdAsync(id, TranscriptWindow, ct);
        var stored = await _repo.GetTranslationsAsync(id, ct);

        // What still needs translating, newest kept, capped per request so a
        // fresh panel on a long ticket cannot bill a whole conversation.
        var done = stored
            .Where(t => t.Direction == "in" && t.TargetLanguage == target)
            .Select(t => t.TextHash)
            .ToHashSet();

        // Only the stored record is compared here, not the culture fallback, so a session known
        // only by its browser culture still translates.
        var customerLanguage = (await _repo.GetLanguageAsync(id, ct))?.Language;
        if (customerLanguage == target)
        {
            // Same language both ways: nothing to translate.
            return Ok(await TranslationsViewAsync(session!, target, ct));
        }

        // done.Add is false both for hashes already translated into the target and for a text
        // repeated in this window, so each distinct text is translated once. TakeLast then keeps
        // the last ten, in the order the repository returns them.
        var todo = messages
            .Where(m => !string.IsNullOrWhiteSpace(m.Text)
                && CopilotTranscripts.SpeakerOf(m, session) == TranscriptSpeaker.Customer)
            .Select(m => (m, hash: CopilotTranscripts.Hash(m.Text)))
            .Where(x => done.Add(x.hash))
            .TakeLast(MaxTranslationsPerRequest)
            .ToList();

        // The whole batch is charged up front at one unit per message. If the budget cannot cover
        // it, nothing is translated; an empty batch skips the limiter.
        if (todo.Count > 0)
        {
            if (Limit(cost: todo.Count) is { } tooFast)
            {
                return tooFast;
            }
        }

        // Read once and stamped as CreatedBy on every stored translation.
        var me = Me();
        var failures = 0;
        foreach (var (message, hash) in todo)
        {
            string? translated;
            // Calls run one after another. A client cancellation fails IsProviderFailure's filter
            // and propagates, which ends the loop.
            try
            {
                translated = await _copilot!.TranslateAsync(message.Text, target, ct);
            }
            catch (Exception ex) when (IsProviderFailure(ex, ct))
            {
                // One message's translation failing must not blank the rest;
                // the next open retries what is missing.
                _logger.LogWarning(ex, "Translation failed for message {MessageId}", message.MessageId);
                failures++;
                continue;
            }

            // An empty result is skipped without storing and is not counted as a failure, so it
            // never leads to the 503 below.
            if (string.IsNullOrWhiteSpace(translated))
            {
                continue;
            }

            // Stored with its message id and the hash of the source text. SourceLanguage is null
            // when no language has been stored for the session.
            await _repo.AddTranslationAsync(new MessageTranslation
            {
                SessionId = id,
                MessageId = message.MessageId,
                Direction = "in",
                TextHash = hash,
                SourceLanguage = customerLanguage,
                TargetLanguage = target,
                SourceText = message.Text.Trim(),
                TranslatedText = translated!,
                CreatedBy = me,
                CreatedAt = DateTime.UtcNow,
            }, ct);
        }

        // Failures greater than zero rules out an empty batch. Three items and three failures give
        // a 503; three items and two failures give 200 with one new item. The rate budget is
        // already spent in both cases.
        if (failures > 0 && failures == todo.Count)
        {
            // The provider answered none of them and nothing is stored: say
            // so rather than claim success with nothing to show.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new
            {
                message = "The AI provider did not answer. Try again in a moment.",
                code = "ai_unavailable",
            });
        }

        // The view comes from storage, so it also holds translations made by earlier requests.
        return Ok(await TranslationsViewAsync(session!, target, ct));
    }

    /// <summary>
    /// Translate the agent's reply into the conversation's language before it
    /// is sent (display is by direction: outbound translations show under the
    /// agent's own message).
    /// </summary>
    [HttpPost("sessions/{id:int}/outbound-translation")]
    [RequiresFeature(PaidFeature.AiCopilot)]
    public async Task<IActionResult> OutboundTranslation(
        int id,
        [FromBody] OutboundRequest? req,
        CancellationToken ct)
    {
        // A null body counts as empty text and gets a 400.
        var text = (req?.Text ?? "").Trim();
        if (text.Length == 0)
        {
            return BadRequest(new { message = "Write a reply first." });
        }
        if (text.Length > 4000)
        {
            return BadRequest(new { message = "Replies are limited to 4000 characters." });
        }

        var (session, denied) = await LoadAsync(id, needFull: true, ct);
        if (denied is not null)
        {
            return denied;
        }

        if (NotConfigured() is { } unconfigured)
        {
            return unconfigured;
        }

        // The target is always the customer's known language; this request cannot choose another
        // one.
        var target = await KnownLanguageAsync(session!, ct);
        if (target is null)
        {
            return Conflict(new
            {
                message = "The customer's language is not known yet. Detect it or choose it first.",
                code = "language_unknown",
            });
        }

        if (Limit(cost: 1) is { } tooFast)
        {
            return tooFast;
        }

        return await RunAsync(async () =>
        {
            var translated = await _copilot!.TranslateAsync(text, target, ct);
            // Nothing is stored when the provider returns empty text.
            if (string.IsNullOrWhiteSpace(translated))
            {
                return StatusCode(StatusCodes.Status503ServiceUnavailable, new
                {
                    message = "The AI provider returned nothing.",
                    code = "ai_unavailable",
                });
            }

            // No MessageId yet, because the reply has not been sent. The hash is of the translated
            // text, which is what the sent message holds, so TranslationsViewAsync can match it
            // later and fill in the id.
            await _repo.AddTranslationAsync(new MessageTranslation
            {
                SessionId = id,
                Direction = "out",
                TextHash = CopilotTranscripts.Hash(translated!),
                SourceLanguage = AiLanguages.Normalize(req!.FromLanguage),
                TargetLanguage = target,
                SourceText = text,
                TranslatedText = translated!.Trim(),
                CreatedBy = Me(),
                CreatedAt = DateTime.UtcNow,
            }, ct);

            // The panel shows it under the agent's message; the client keeps
            // the reply text it typed.
            return Ok(new
            {
                text = translated!.Trim(),
                language = target,
                name = AiLanguages.NameOf(target),
            });
        });
    }

    /// <summary>
    /// The stored translations for the recent transcript, matched to
    /// messages via the hash of their text.
    /// </summary>
    private async Task<object> TranslationsViewAsync(
        SupportSession session,
        string? agentLanguage,
        CancellationToken ct)
    {
        // Both reads cover the same window as the other endpoints.
        var stored = await _repo.GetTranslationsAsync(session.SessionId, ct);
        var messages = await _messages.GetBySessionIdAsync(session.SessionId, TranscriptWindow, ct);

        var items = new List<object>();
        var backfill = new Dictionary<int, int>(); // translation id -> message id

        foreach (var m in messages)
        {
            // Blank messages are never matched.
            if (string.IsNullOrWhiteSpace(m.Text))
            {
                continue;
            }
            var hash = CopilotTranscripts.Hash(m.Text);
            // Any speaker other than Customer is handled on the outbound side below.
            var speaker = CopilotTranscripts.SpeakerOf(m, session);

            if (speaker == TranscriptSpeaker.Customer)
            {
                // Newest translation into the agent's language: a later
                // translation of the same text wins over an older one.
                var hit = stored.LastOrDefault(t =>
                    t.Direction == "in"
                    && t.TextHash == hash
                    && (agentLanguage is null || t.TargetLanguage == agentLanguage));
                if (hit is not null)
                {
                    items.Add(new
                    {
                        messageId = m.MessageId,
                        direction = "in",
                        language = hit.TargetLanguage,
                        text = hit.TranslatedText,
                    });
                    // Only translations not yet linked are queued, so linked rows are not written
                    // again.
                    if (hit.MessageId is null)
                    {
                        backfill[hit.MessageTranslationId] = m.MessageId;
                    }
                }
            }
            else
            {
                // A translation already linked to a different message is excluded. If the agent
                // sends the same translated reply twice, the second message does not take the
                // first one's translation.
                var hit = stored.LastOrDefault(t =>
                    t.Direction == "out"
                    && t.TextHash == hash
                    && (t.MessageId is null || t.MessageId == m.MessageId));
                if (hit is not null)
                {
                    // The agent's original text is shown under the translated
                    // message that was sent.
                    items.Add(new
                    {
                        messageId = m.MessageId,
                        direction = "out",
                        language = hit.TargetLanguage,
                        text = hit.SourceText,
                        sourceLanguage = hit.SourceLanguage,
                    });
                    if (hit.MessageId is null)
                    {
                        backfill[hit.MessageTranslationId] = m.MessageId;
                    }
                }
            }
        }

        // Link translations to their message now that it is known.
        // Best-effort: the overlay matches by hash anyway.
        if (backfill.Count > 0)
        {
            // Linking failures are logged at debug and ignored; cancellation still propagates
            // through the filter.
            try
            {
                await _repo.SetTranslationMessageIdsAsync(backfill, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Could not link translations.");
            }
        }

        // Same language rule as GetLanguage: stored record first, then browser culture, with
        // source "browser" only for the fallback.
        var customer = await _repo.GetLanguageAsync(session.SessionId, ct);
        var languageCode = customer?.Language ?? AiLanguages.Normalize(session.Culture);
        return new
        {
            language = languageCode,
            name = languageCode is null ? null : AiLanguages.NameOf(languageCode),
            source = customer?.Source ?? (languageCode is null ? null : "browser"),
            items,
        };
    }

    /// <summary>The conversation's language without asking the provider.</summary>
    private async Task<string?> KnownLanguageAsync(SupportSession session, CancellationToken ct)
    {
        // Null when nothing is stored and the culture does not normalise to a known language.
        var known = await _repo.GetLanguageAsync(session.SessionId, ct);
        return known?.Language ?? AiLanguages.Normalize(session.Culture);
    }

    private async Task<List<TranscriptLine>> TranscriptAsync(
        SupportSession session,
        CancellationToken ct)
    {
        // The raw message window becomes speaker-labelled lines that the provider calls can take.
        var raw = await _messages.GetBySessionIdAsync(session.SessionId, TranscriptWindow, ct);
        return CopilotTranscripts.FromMessages(raw, session);
    }

    /// <summary>
    /// Returns either a session or a denial result, never both. A missing session gives 404. Access
    /// None always gives 403, and Read access gives 403 only when needFull is true.
    /// </summary>
    private async Task<(SupportSession? Session, IActionResult? Denied)> LoadAsync(
        int sessionId,
        bool needFull,
        CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(sessionId, ct);
        if (session is null)
        {
            return (null, NotFound());
        }

        var access = await _conversations.GetAccessAsync(User, session, ct);
        if (access == ConversationAccess.None
            || (needFull && access != ConversationAccess.Full))
        {
            return (null, Forbid());
        }

        return (session, null);
    }

    private IActionResult? NotConfigured()
    {
        if (_copilot is not null)
        {
            return null;
        }
        // The message names the settings an administrator must change to enable a provider.
        return StatusCode(StatusCodes.Status503ServiceUnavailable, new
        {
            message = "No AI provider is configured on this server. An administrator sets Chatbot:Enabled, Provider and the API key in appsettings.json.",
            code = "ai_not_configured",
        });
    }

    /// <summary>
    /// Null when the caller has no NameIdentifier claim.
    /// </summary>
    private string? Me() => User.FindFirstValue(ClaimTypes.NameIdentifier);

    private IActionResult? Limit(int cost)
    {
        // A null user id becomes an empty key, so every caller without an id shares one bucket.
        if (_limiter.TryTake(Me() ?? "", cost, out var retry))
        {
            return null;
        }
        // Seconds are rounded up with a floor of one: a wait of 2.3 s gives "3", and 0 s gives a
        // header of "1" while the body reports 0.
        Response.Headers.RetryAfter = Math
            .Max(1, (int)Math.Ceiling(retry.TotalSeconds))
            .ToString();
        return StatusCode(StatusCodes.Status429TooManyRequests, new
        {
            message = $"AI actions are limited to {_limiter.PerMinute} a minute and {_limiter.PerDay} a day per agent. Try again shortly.",
            code = "rate_limited",
            retryAfterSeconds = (int)Math.Ceiling(retry.TotalSeconds),
        });
    }

    /// <summary>Run a provider call with one place that turns provider
    /// failures into a clean 503.</summary>
    private async Task<IActionResult> RunAsync(Func<Task<IActionResult>> action)
    {
        // The cancellation check uses RequestAborted, because the wrapped lambda does not pass its
        // token in.
        try
        {
            return await action();
        }
        catch (Exception ex) when (IsProviderFailure(ex, HttpContext.RequestAborted))
        {
            _logger.LogWarning(ex, "Copilot call failed.");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new
            {
                message = "The AI provider did not answer. Try again in a moment.",
                code = "ai_unavailable",
            });
        }
    }

    /// <summary>
    /// HttpClient timeouts also surface as TaskCanceledException, so the token check tells a
    /// provider timeout (treated as a failure) from a client abort (rethrown). Any other exception
    /// type propagates.
    /// </summary>
    private static bool IsProviderFailure(Exception ex, CancellationToken ct)
        => (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
           && !ct.IsCancellationRequested;

    /// <summary>
    /// JSON body for Compose; every field is optional here and checked in the action.
    /// </summary>
    public sealed class ComposeRequest
    {
        public string? Action { get; set; }

        public string? Text { get; set; }

        /// <summary>Target language for the translate action (a code or a
        /// language name; absent: the customer's language).</summary>
        public string? Language { get; set; }
    }

    /// <summary>
    /// Detect defaults to false, so a body with only a language sets it by hand.
    /// </summary>
    public sealed class LanguageRequest
    {
        /// <summary>The language to set (code or name).</summary>
        public string? Language { get; set; }

        /// <summary>Run detection on the customer's words instead.</summary>
        public bool Detect { get; set; }
    }

    public sealed class TranslateMessagesRequest
    {
        /// <summary>The agent's language (code or name).</summary>
        public string? Language { get; set; }
    }

    /// <summary>
    /// FromLanguage is normalised when stored; an unknown value is saved as null.
    /// </summary>
    public sealed class OutboundRequest
    {
        public string? Text { get; set; }

        /// <summary>The language the agent wrote in, when known.</summary>
        public string? FromLanguage { get; set; }
    }
}
