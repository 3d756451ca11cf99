using System.Security.Claims;
using System.Text.Json;
using SelriTo.Core.AI.Knowledge;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Infrastructure.AI;
using SelriTo.Web.Services;
using SelriTo.Web.Services.Ai;
using SelriTo.Web.Services.Knowledge;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

// Admin-side retrieval tuning, kept out of the widget chatbot's admin so giving
// someone access to tune the bot never means they can also edit its instructions.
//
// RAG is only good when you go round the loop continuously: ask a question →
// see what was retrieved → fix it → ask again. None of it writes to the public
// conversation tables. The one thing that changes real behaviour -- saving an
// answer for a failing case -- reuses the knowledge-base write paths, so
// it lands in review and has to be published like any other source.
[ApiController]
[Route("api/v1/ai/bench")]
[Authorize(Policy = "perm:kb.manage")]
public class BotTestBenchController : ControllerBase
{
    // Caps the number of saved test cases; a run spends AI budget on every case.
    private const int MaxCases = 500;

    private readonly IKnowledgeRepository _repo;
    private readonly BotTestBench _bench;
    private readonly AuditLogService _audit;
    private readonly AgentAiRateLimiter _limiter;

    public BotTestBenchController(
        IKnowledgeRepository repo,
        BotTestBench bench,
        AuditLogService audit,
        AgentAiRateLimiter limiter)
    {
        _repo = repo;
        _bench = bench;
        _audit = audit;
        _limiter = limiter;
    }

    [HttpGet("status")]
    public IActionResult Status() => Ok(new { available = _bench.Available });

    // -- Answer Check ----------------------------------------------------------

    // Ask the bot a question and get back what retrieval would have given it,
    // without persisting anything and without rate-limiting the visitor path --
    // this is an admin tool and consumes the agent AI budget instead.
    [HttpPost("ask")]
    [RequiresFeature(PaidFeature.KnowledgeBase)]
    public async Task<IActionResult> Ask([FromBody] AskRequest req, CancellationToken ct)
    {
        if (req == null)
            return BadRequest(new { error = "Request body is required." });
        // The same turn check the widget chatbot uses, so a bench question passes the same rules a
        // visitor's question would. Trim comes after this check.
        if (!WidgetChatbot.TryValidateTurn("bench", req.Question, out var bad))
            return BadRequest(new { error = bad });
        if (!_bench.Available)
            return NotConfigured();

        // Only Ask draws on the per-minute limit. A run is charged against the daily limit alone.
        var limited = Limit(cost: 1, dailyOnly: false);
        if (limited != null)
            return limited;

        var answer = await _bench.AskAsync(
            req.ConversationId,
            req.Question.Trim(),
            Clip(req.Page, MaxCases),
            Clip(req.Department, 100),
            ct);

        // The chunk's own source is what makes "that hit is stale" fixable in one
        // click, so surface it rather than leaving only the title.
        return Ok(new
        {
            conversationId = answer.ConversationId,
            answer = answer.Answer,
            handedOff = answer.HandedOff,
            handoffReason = answer.HandoffReason,
            audienceBlocked = answer.AudienceBlocked,
            citations = answer.Citations.Select(c => new
            {
                title = c.Title,
                url = PublicUrl(c.Url),
                source = c.Source,
            }),
            retrieved = answer.Retrieved.Select(h =>
            {
                // Each retrieved chunk is trimmed to 600 characters plus "..." so a long chunk
                // can't swell the response. Citations are passed on whole.
                var text = h.Text.Length > 600 ? h.Text[..600] + "..." : h.Text;
                return new
                {
                    source = h.Source,
                    title = h.Title,
                    url = PublicUrl(h.Url),
                    text,
                    score = Math.Round(h.Score, 3),
                    similarity = h.Similarity.HasValue ? (double?)Math.Round(h.Similarity.Value, 3) : null,
                };
            }),
        });
    }

    // -- Test cases --------------------------------------------------------------

    [HttpGet("cases")]
    public async Task<IActionResult> Cases(CancellationToken ct)
    {
        var rows = await _repo.ListTestCasesAsync(ct);
        return Ok(rows.Select(CaseDto));
    }

    [HttpPost("cases")]
    public async Task<IActionResult> AddCase([FromBody] CaseRequest req, CancellationToken ct)
    {
        var error = ValidateCase(req);
        if (error != null)
            return BadRequest(new { error });

        // The whole suite is loaded just to count it. Two adds that arrive together can both see
        // 499 and go past the cap.
        var existing = await _repo.ListTestCasesAsync(ct);
        if (existing.Count >= MaxCases)
            return BadRequest(new { error = $"At most {MaxCases} test cases." });

        var created = await _repo.AddTestCaseAsync(Apply(new BotTestCase
        {
            CreatedBy = Me(),
            CreatedAt = DateTime.UtcNow,
        }, req), ct);

        return Ok(CaseDto(created));
    }

    [HttpPut("cases/{id:int}")]
    public async Task<IActionResult> UpdateCase(int id, [FromBody] CaseRequest req, CancellationToken ct)
    {
        var error = ValidateCase(req);
        if (error != null)
            return BadRequest(new { error });

        var row = await _repo.GetTestCaseAsync(id, ct);
        if (row == null) return NotFound();

        Apply(row, req);
        // The verdict was about the old question, expectations and ruling; carrying it over
        // would show as "passing" before the case has ever been run against them.
        row.LastPassed = null;
        // The repository is given the changed row. If it throws, the reset verdict is lost along
        // with the rest of the change.
        await _repo.UpdateTestCaseAsync(row, ct);

        return Ok(CaseDto(row));
    }

    [HttpDelete("cases/{id:int}")]
    public async Task<IActionResult> DeleteCase(int id, CancellationToken ct)
    {
        var row = await _repo.GetTestCaseAsync(id, ct);
        if (row == null) return NotFound();

        // The lookup comes first so a missing id gives 404 and not 204.
        await _repo.DeleteTestCaseAsync(id, ct);
        return NoContent();
    }

    // -- Runs --------------------------------------------------------------------

    // Starts a regression run and returns at once: it embeds one query per case and then judges
    // each answer in an LLM, so on a KB with several hundred cases it can exceed a
    // reverse-proxy read timeout even though the process is healthy. The run row is already
    // recorded as "running" when this returns, so the UI follows the run through Runs/Run rather
    // than holding an HTTP request open for its whole duration.
    [HttpPost("runs")]
    [RequiresFeature(PaidFeature.KnowledgeBase)]
    public async Task<IActionResult> StartRun(
        [FromServices] Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime,
        CancellationToken ct)
    {
        if (!_bench.Available) return NotConfigured();

        // One at a time. Two runs at once would both spend AI budget and confuse
        // anyone watching the history.
        var recent = await _repo.ListTestRunsAsync(1, ct);
        // A "running" row older than 30 minutes no longer blocks a new run, so a run cut off by a
        // restart can't lock the bench for good. Only the latest run is looked at.
        if (recent.Count > 0 && recent[0].Status == "running" &&
            recent[0].StartedAt > DateTime.UtcNow.AddMinutes(-30))
        {
            return Conflict(new
            {
                error = "A test run is already in progress.",
                runId = recent[0].BotTestRunId,
            });
        }

        var cases = await _repo.ListTestCasesAsync(ct);
        if (cases.Count == 0)
            return BadRequest(new { error = "Save at least one test case first." });

        // The charge is capped at 100 even though a suite may hold up to 500 cases. With 240 cases
        // this takes 100 from the daily budget, and the audit line below records "100 case(s)".
        var limited = Limit(Math.Min(cases.Count, 100), dailyOnly: true);
        if (limited != null)
            return limited;

        // A run costs embedding queries and one LLM call per case, so the whole run
        // is bounded rather than the suite being capped to whatever the budget fits:
        // silently scoring half a suite would read as a regression all by itself.
        var runId = await _bench.StartRunAsync(Me(), ct);

        // The run outlives this HTTP request -- the UI polls Run(id) for progress -- so it gets the
        // host's stopping token, not the request's, which is cancelled the moment the response
        // returns. Fire-and-forget.
        var appStopping = lifetime.ApplicationStopping;
        // CancellationToken.None keeps Task.Run from skipping the start if something cancels
        // first. The run itself only watches appStopping, and any exception it throws is not
        // observed here.
        _ = Task.Run(() => _bench.RunAsync(runId, appStopping), CancellationToken.None);

        await _audit.RecordAsync(HttpContext, "ai.bench.run", runId.ToString(),
            $"{Math.Min(cases.Count, 100)} case(s)", ct);

        return Accepted(new { runId });
    }

    [HttpGet("runs")]
    public async Task<IActionResult> Runs(CancellationToken ct)
    {
        var rows = await _repo.ListTestRunsAsync(20, ct);
        return Ok(rows.Select(RunDto));
    }

    [HttpGet("runs/{id:int}")]
    public async Task<IActionResult> Run(int id, CancellationToken ct)
    {
        var run = await _repo.GetTestRunAsync(id, ct);
        if (run == null) return NotFound();

        var results = await _repo.GetTestResultsAsync(id, ct);
        return Ok(new
        {
            run = RunDto(run),
            results = results.Select(r => new
            {
                r.BotTestResultId,
                r.BotTestCaseId,
                r.Question,
                r.Passed,
                r.HandedOff,
                r.Answer,
                citations = ParseCitations(r.Citations),
                failures = ParseList(r.Failures),
            }),
        });
    }

    // -- Adding checked answers ------------------------------------------------

    // Records a checked answer for a test case: saved as a pending snippet (the same path
    // knowledge sources use, so it lands in review and needs publishing) or as a draft
    // help-center article.
    [HttpPost("cases/{id:int}/add-answer")]
    [RequiresFeature(PaidFeature.KnowledgeBase)]
    public async Task<IActionResult> AddAnswer(
        int id,
        [FromBody] AddAnswerRequest req,
        [FromServices] IHelpCenterRepository helpCenter,
        [FromServices] SelriTo.Web.HelpCenter.HelpCenterState helpCenterState,
        [FromServices] SelriTo.Web.Services.Knowledge.KnowledgeSyncService sync,
        CancellationToken ct)
    {
        // Whitespace-only text is rejected, but the length check is made before trimming. A
        // snippet stores the answer untrimmed, while an article's body is trimmed.
        if (req == null || string.IsNullOrWhiteSpace(req.Answer) || req.Answer.Length > 20000)
            return BadRequest(new { error = "An answer of 1 to 20000 characters is required." });

        var testCase = await _repo.GetTestCaseAsync(id, ct);
        if (testCase == null) return NotFound();

        // With no title given, the case's question is used, cut to 200 characters.
        var title = string.IsNullOrWhiteSpace(req.Title)
            ? testCase.Question.Trim()
            : req.Title.Trim();
        if (title.Length > 200) title = title[..200];

        switch (req.Target)
        {
            // A missing target counts as snippet, the default AddAnswerRequest describes.
            case null:
            case "snippet":
            {
                var source = await KnowledgeSourcesController.AddSnippetAsync(
                    _repo, title, req.Answer, Me(), ct);
                // Waking sync is optional. When the service is absent the snippet waits for the
                // next pass.
                sync?.Wake();
                await _audit.RecordAsync(HttpContext, "ai.bench.add_answer", id.ToString(),
                    $"snippet {source.KnowledgeSourceId}", ct);
                return Ok(new { target = "snippet", id = source.KnowledgeSourceId, source.Status });
            }
            case "article":
            {
                // Null, zero and negative ids all fail this check, so PortalId.Value below is
                // always a positive value.
                if (req.PortalId is not > 0)
                    return BadRequest(new { error = "portalId is required for a help center draft." });

                var portal = await helpCenter.GetPortalAsync(req.PortalId.Value, ct);
                if (portal == null)
                    return BadRequest(new { error = "That portal does not exist." });

                var locale = portal.DefaultLocale;
                // Slugify may return null, for instance when the title has nothing it can keep, so
                // the case id gives a fallback slug that is never empty.
                var baseSlug = Core.HelpCenter.HelpCenterRules.Slugify(title, 120) ?? "answer-" + id;
                var slug = baseSlug;
                // The first taken slug moves on to "-2", "-3" and so on, checked in the portal's
                // default locale. After 49 numbered tries it stops asking and adds six hex
                // characters of a new Guid, so a busy title can't loop without end.
                for (var n = 2; await helpCenter.ArticleSlugTakenAsync(portal.PortalId, locale, slug, null, ct); n++)
                {
                    // The random suffix is not checked against the portal, so a clash from this
                    // branch is left to AddArticleAsync.
                    if (n > 50) { slug = baseSlug + "-" + Guid.NewGuid().ToString("N")[..6]; break; }
                    slug = $"{baseSlug}-{n}";
                }

                var article = await helpCenter.AddArticleAsync(new HelpCenterArticle
                {
                    PortalId = portal.PortalId,
                    Locale = locale,
                    Title = title,
                    Slug = slug,
                    Body = req.Answer.Trim(),
                    Status = "draft",
                    Author = Me(),
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                }, ct);
                // Listeners are told before the audit is written, so a failed audit still leaves
                // the draft saved and visible.
                helpCenterState.NotifyChanged();
                await _audit.RecordAsync(HttpContext, "ai.bench.add_answer", id.ToString(),
                    $"draft article {article.ArticleId} in {portal.Slug}", ct);
                return Ok(new { target = "article", id = article.ArticleId, article.Status });
            }
            default:
                return BadRequest(new { error = "target must be snippet or article." });
        }
    }

    // -- Mapping -----------------------------------------------------------------

    private static string? ValidateCase(CaseRequest? req)
    {
        if (req == null) return "Request body is required.";
        if (string.IsNullOrWhiteSpace(req.Question) || req.Question.Length > 2000)
            return "A question of 1 to 2000 characters is required.";
        if (req.ExpectedFacts?.Length > 2000) return "Expected facts are limited to 2000 characters.";
        // A case needs at least one assertion it can fail on. The facts are counted after parsing,
        // so text that parses to no facts counts as none.
        if (!req.ExpectHandoff && BotTestEvaluator.ParseFacts(req.ExpectedFacts).Count == 0 && !req.RequireCitation)
            return "Say what a passing answer contains (expected facts), that it must cite a source, or that it should hand off.";

        // The 500 here is the character limit for a page, which matches the message, and it is
        // written as MaxCases.
        if ((req.Page?.Length ?? 0) > MaxCases || (req.Department?.Length ?? 0) > 100)
            return "Page is limited to 500 characters and department to 100.";

        return null;
    }

    private static BotTestCase Apply(BotTestCase c, CaseRequest req)
    {
        c.Question = req.Question.Trim();
        // Facts are stored in parsed form, one per line, so the stored text is what the evaluator
        // will see.
        c.ExpectedFacts = string.IsNullOrWhiteSpace(req.ExpectedFacts)
            ? null
            : string.Join("\n", BotTestEvaluator.ParseFacts(req.ExpectedFacts));
        c.ExpectHandoff = req.ExpectHandoff;
        c.RequireCitation = req.RequireCitation;
        c.Page = string.IsNullOrWhiteSpace(req.Page) ? null : req.Page.Trim();
        c.Department = string.IsNullOrWhiteSpace(req.Department) ? null : req.Department.Trim();
        return c;
    }

    private static object CaseDto(BotTestCase c) => new
    {
        c.BotTestCaseId,
        c.Question,
        c.ExpectedFacts,
        c.ExpectHandoff,
        c.RequireCitation,
        c.Page,
        c.Department,
        c.CreatedAt,
        c.LastRunAt,
        c.LastPassed,
    };

    private static object RunDto(BotTestRun r) => new
    {
        r.BotTestRunId,
        r.Status,
        r.StartedAt,
        r.FinishedAt,
        r.StartedBy,
        r.Total,
        r.Passed,
        r.FailedCount,
        r.Error,
    };

    private static IReadOnlyList<string> ParseList(string? json)
    {
        if (string.IsNullOrEmpty(json)) return Array.Empty<string>();
        try
        {
            // Malformed or null stored JSON comes back as an empty list, so one bad row doesn't
            // break the whole run view.
            return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    // Stored citations are read back as title and url, with the url made public.
    private object ParseCitations(string? json)
    {
        if (string.IsNullOrEmpty(json)) return Array.Empty<object>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that isn't an array makes EnumerateArray throw InvalidOperationException,
            // which this catch doesn't handle.
            return doc.RootElement.EnumerateArray()
                .Select(e => new
                {
                    title = e.TryGetProperty("title", out var t) ? t.GetString() : null,
                    url = PublicUrl(e.TryGetProperty("url", out var u) ? u.GetString() : null),
                })
                .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<object>();
        }
    }

    // Source urls may be root-relative; resolve them against this server so the
    // citation points at a real page.
    private string? PublicUrl(string? url) => BotCitations.PublicUrl(url,
        $"{Request.Scheme}://{Request.Host}");

    private IActionResult NotConfigured() => StatusCode(503,
        new
        {
            error = "No AI provider is configured on this server. An administrator sets " +
                    "Chatbot:Enabled, Provider and the API key in appsettings.json.",
            code = "ai_not_configured",
        });

    // Per agent, not per user, like the rest of the admin AI surface. A run is charged once per
    // case: each case is an embedding and an LLM judgement, so a 100-case suite costs what 100
    // questions would and cannot slip under a single question's limit.
    private IActionResult? Limit(int cost = 1, bool dailyOnly = false)
    {
        // An empty user id is used when the claim is missing, so every caller without an id shares
        // one bucket.
        var allowed = dailyOnly
            ? _limiter.TryTakeDaily(Me() ?? "", cost, out var retryAfter)
            : _limiter.TryTake(Me() ?? "", cost, out retryAfter);
        if (allowed)
            return null;

        // The Retry-After value is rounded up to whole seconds and never goes below 1. For
        // example, 0.2 s becomes 1, and 61.5 s becomes 62.
        Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds)).ToString();
        return StatusCode(429, new
        {
            error = $"AI actions are limited to {_limiter.PerMinute} a minute and {_limiter.PerDay} a day per agent. Try again shortly.",
            code = "rate_limited",
        });
    }

    /// <summary>
    /// Clip cuts by UTF-16 units, so a cut can split a surrogate pair.
    /// </summary>
    private static string? Clip(string? s, int max) => s == null ? null : (s.Length > max ? s[..max] : s);

    /// <summary>
    /// Null when the NameIdentifier claim is missing, and it is stored that way as CreatedBy and
    /// Author.
    /// </summary>
    private string? Me() => User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);

    // Request shapes live on the controller rather than being reused from the widget chatbot:
    // the bench's contract (expected facts, handoff and citation assertions) is different from the
    // live controller's.
    public sealed class AskRequest
    {
        public string? Question { get; set; }
        public string? ConversationId { get; set; }
        public string? Page { get; set; }
        public string? Department { get; set; }
    }

    public sealed class CaseRequest
    {
        public string? Question { get; set; }
        public string? ExpectedFacts { get; set; }
        public bool ExpectHandoff { get; set; }
        public bool RequireCitation { get; set; }
        public string? Page { get; set; }
        public string? Department { get; set; }
    }

    // target: snippet (a reviewable source the bot is retrieved from; also the
    // "add answer" default) or article (a draft help-center article with a slug,
    // which nothing retrieves until someone publishes it there).
    // portalId is required only for article; it is ignored for snippet.
    public sealed class AddAnswerRequest
    {
        public string? Answer { get; set; }
        public string? Target { get; set; }
        public int? PortalId { get; set; }
        public string? Title { get; set; }
    }
}
