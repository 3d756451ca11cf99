using System.Security.Claims;
using System.Text.Json;
using SelriTo.Core.AI;
using SelriTo.Core.Domain;
using SelriTo.Core.HelpCenter;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Infrastructure.AI;
using SelriTo.Web.HelpCenter;
using SelriTo.Web.Services;
using SelriTo.Web.Services.Ai;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The AI copilot surface: the AI-proposed knowledge-base articles, the questions the bot could
/// not answer, who the bot answers for, the HTTP actions it may call, and what it all costs.
///
/// <b>Gating.</b> What touches the knowledge base needs <c>kb.manage</c>; the bot's audience, its
/// actions and the usage report need the Admin role. Generation answers 503 when no provider is
/// configured so the UI can say so instead of failing on the first click.
///
/// <b>Publishing is never automatic.</b> An accepted proposal becomes a <i>draft</i> article that
/// still goes through the normal review/approval/publish flow; the one thing the copilot never does
/// is publish, because an article read by customers must have a named author and an approver.
/// </summary>
[ApiController]
[Route("api/v1/ai")]
[Authorize]
public class AiAdminController : ControllerBase
{
    private const int MaxRangeDays = 366;

    private readonly IAiCopilotRepository _repo;
    private readonly AuditLogService _audit;
    private readonly SelriTo.Core.Licensing.IFeatureGate _gate;
    private readonly CopilotService? _copilot;

    public AiAdminController(IAiCopilotRepository repo, AuditLogService audit, SelriTo.Core.Licensing.IFeatureGate gate, CopilotService? copilot = null)
    {
        _repo = repo;
        _audit = audit;
        _gate = gate;
        _copilot = copilot;
    }

    // ---- FAQ suggestions --------------------------------------------------

    [HttpGet("faq")]
    [Authorize(Policy = "perm:kb.manage")]
    public async Task<IActionResult> ListFaq([FromQuery] string? status, CancellationToken ct)
    {
        // "all", empty and missing values all mean no filter. Anything else is trimmed and
        // lowercased, and then it must be one of the three statuses. At most 500 rows come back.
        var filter = string.IsNullOrWhiteSpace(status) || status == "all" ? null : status.Trim().ToLowerInvariant();
        if (filter is not (null or "pending" or "accepted" or "rejected"))
            return BadRequest(new { error = "status must be pending, accepted, rejected or all." });

        var list = await _repo.ListFaqAsync(filter, 500, ct);
        return Ok(list.Select(FaqDto));
    }

    /// <summary>
    /// Reads a window of bot conversations and drafts question/answer pairs. These may contain
    /// visitor emails and phone numbers and are sent to the configured provider, which is why the
    /// controls that reach here are <c>kb.manage</c> (administrators) rather than something an
    /// operator could grant themselves. The window and the conversation count are capped so one
    /// request cannot become an open-ended bill.
    /// </summary>
    [HttpPost("faq/generate")]
    [Authorize(Policy = "perm:kb.manage")]
    [RequiresFeature(PaidFeature.AuditExport)]
    public async Task<IActionResult> Generate([FromBody] GenerateRequest? req, [FromServices] FaqGenerationService generator, CancellationToken ct)
    {
        req ??= new GenerateRequest();
        var to = req.To ?? DateTime.UtcNow;
        var from = req.From ?? to.AddDays(-30);
        if (from > to) return BadRequest(new { error = "from must be before to." });
        // With both ends defaulted the window is the last 30 days. The 366-day cap holds on
        // fractional days as well, so 366 days and one hour is refused.
        if ((to - from).TotalDays > MaxRangeDays)
            return BadRequest(new { error = $"The range is limited to {MaxRangeDays} days." });

        // Labels are trimmed, blanks are dropped, and duplicates are removed ignoring case before
        // the count and length limits are applied. So "Billing" and "billing " count as one label.
        var labels = (req.Labels ?? new List<string>()).Select(l => l?.Trim() ?? "").Where(l => l.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (labels.Count > 20 || labels.Any(l => l.Length > 40))
            return BadRequest(new { error = "Up to 20 labels of 40 characters." });

        // Same order as in DraftFromGaps: input errors are reported before the 503 for a missing
        // provider. After this guard, _copilot is non-null, which is why the next line can use it
        // with the null-forgiving operator.
        var notConfigured = NotConfigured();
        if (notConfigured != null) return notConfigured;

        var result = await generator.GenerateAsync(_copilot!, from, to, labels, req.MaxConversations, Me(), ct);
        await _audit.RecordAsync(HttpContext, "ai.faq.generate", "faq",
            $"read {result.ConversationsRead}, proposed {result.Proposed}, duplicates {result.SkippedDuplicates}, failed {result.Failed}", ct);

        return Ok(new { result.ConversationsRead, result.Proposed, result.SkippedDuplicates, result.Failed, proposals = result.Suggestions.Select(FaqDto) });
    }

    [HttpPut("faq/{id:int}")]
    [Authorize(Policy = "perm:kb.manage")]
    [RequiresFeature(PaidFeature.AuditExport)]
    public async Task<IActionResult> EditFaq(int id, [FromBody] FaqEditRequest? req, CancellationToken ct)
    {
        if (req == null) return BadRequest(new { error = "Request body is required." });
        var f = await _repo.GetFaqAsync(id, ct);
        if (f == null) return NotFound();
        // Only pending proposals can change. Accepted or rejected ones keep the text that was
        // reviewed.
        if (f.Status != "pending")
            return Conflict(new { error = "Only proposals waiting for review can be edited." });

        var err = ApplyEdit(f, req.Question, req.Answer);
        if (err != null) return BadRequest(new { error = err });
        await _repo.UpdateFaqAsync(f, ct);
        return Ok(FaqDto(f));
    }

    /// <summary>
    /// Files an accepted proposal as a <b>draft</b> article. The question becomes the title, the
    /// answer the body, the slug is derived and de-duplicated. It still has to be reviewed and
    /// published by a person — see the class comment.
    /// </summary>
    [HttpPost("faq/{id:int}/accept")]
    [Authorize(Policy = "perm:kb.manage")]
    [RequiresFeature(PaidFeature.AuditExport)]
    public async Task<IActionResult> AcceptFaq(int id, [FromBody] AcceptRequest? req, [FromServices] IHelpCenterRepository helpCenter, [FromServices] HelpCenterState state, CancellationToken ct)
    {
        if (req == null || req.PortalId <= 0) return BadRequest(new { error = "portalId is required." });
        var f = await _repo.GetFaqAsync(id, ct);
        if (f == null) return NotFound();
        if (f.Status != "pending")
            return Conflict(new { error = "This proposal has already been reviewed." });

        // An edit sent with accept is validated and applied before the portal lookup. If the
        // portal or locale is then refused, the edit is not saved, because nothing was persisted
        // yet.
        var err = ApplyEdit(f, req.Question, req.Answer);
        if (err != null) return BadRequest(new { error = err });

        var portal = await helpCenter.GetPortalAsync(req.PortalId, ct);
        if (portal == null) return BadRequest(new { error = "That portal does not exist." });

        // When the requested locale does not normalize, this falls back to the portal default
        // rather than refusing. An unlisted but well-formed locale is refused by the check below.
        var locale = HelpCenterRules.NormalizeLocale(req.Locale ?? portal.DefaultLocale) ?? portal.DefaultLocale;
        if (req.CategoryId is > 0)
        {
            var category = await helpCenter.GetCategoryAsync(req.CategoryId.Value, ct);
            if (category == null || category.PortalId != portal.PortalId)
                return BadRequest(new { error = "That category is not in this portal." });
            // A chosen category decides the locale and overrides any locale in the request, so the
            // article and its category always share a locale. The locale check below then applies
            // to the category's locale.
            locale = category.Locale;
        }
        var locales = HelpCenterRules.ParseLocales(portal.Locales, portal.DefaultLocale);
        if (!locales.Contains(locale))
            return BadRequest(new { error = "Locale must be one of the portal's locales: " + string.Join(", ", locales) + "." });

        // Slug from the question, de-duplicated against what already exists in this portal+locale.
        var baseSlug = HelpCenterRules.Slugify(f.Question, 120) ?? $"faq-{f.FaqSuggestionId}";
        var slug = baseSlug;
        // Each probe asks the repository whether the slug is taken; the first free candidate ends
        // the loop. For a base of "reset-password" the tries run "reset-password",
        // "reset-password-2" and on up to "reset-password-50".
        for (var n = 2; await helpCenter.ArticleSlugTakenAsync(portal.PortalId, locale, slug, null, ct); n++)
        {
            // After 49 numbered tries, six hex characters of a new GUID are appended instead, and
            // that slug is used without being checked again. This bounds the number of repository
            // calls per accept.
            if (n > 50)
            {
                slug = $"{baseSlug}-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
                break;
            }
            slug = $"{baseSlug}-{n}";
        }

        var article = await helpCenter.AddArticleAsync(new HelpCenterArticle
        {
            PortalId = portal.PortalId,
            CategoryId = req.CategoryId is > 0 ? req.CategoryId : null,
            Locale = locale,
            Title = f.Question.Length <= 200 ? f.Question : f.Question.Substring(0, 200),
            Slug = slug,
            Body = f.Answer,
            Status = "draft",
            Author = Me(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        }, ct);
        // Runs right after the draft is added, before the proposal is updated, so the help-center
        // state is told about the new article even if the proposal update fails later.
        state.NotifyChanged();

        // The proposal is marked accepted only after the article exists, so ArticleId always
        // refers to a saved article. If the article insert throws, the proposal stays pending and
        // can be accepted again.
        f.Status = "accepted";
        f.ArticleId = article.ArticleId;
        f.ReviewedAt = DateTime.UtcNow;
        f.ReviewedBy = Me();
        await _repo.UpdateFaqAsync(f, ct);
        await _audit.RecordAsync(HttpContext, "ai.faq.accept", f.FaqSuggestionId.ToString(), $"draft article {article.ArticleId} in {portal.Slug}", ct);

        return Ok(new { proposal = FaqDto(f), articleId = article.ArticleId, status = article.Status });
    }

    [HttpPost("faq/{id:int}/reject")]
    [Authorize(Policy = "perm:kb.manage")]
    public async Task<IActionResult> RejectFaq(int id, CancellationToken ct)
    {
        var f = await _repo.GetFaqAsync(id, ct);
        if (f == null) return NotFound();
        if (f.Status != "pending")
            return Conflict(new { error = "This proposal has already been reviewed." });

        f.Status = "rejected";
        f.ReviewedAt = DateTime.UtcNow;
        f.ReviewedBy = Me();
        await _repo.UpdateFaqAsync(f, ct);
        return Ok(FaqDto(f));
    }

    [HttpDelete("faq/{id:int}")]
    [Authorize(Policy = "perm:kb.manage")]
    public async Task<IActionResult> DeleteFaq(int id, CancellationToken ct)
        => await _repo.DeleteFaqAsync(id, ct) ? Ok(new { success = true }) : NotFound();

    private static string? ApplyEdit(FaqSuggestion f, string? question, string? answer)
    {
        if (question != null)
        {
            var q = question.Trim();
            // A field that is present must be non-empty after trimming, while null leaves the
            // field as it was. The question limit of 200 matches the article title cut used in
            // AcceptFaq.
            if (q.Length == 0 || q.Length > 200) return "The question is required (200 characters at most).";
            f.Question = q;
        }
        if (answer != null)
        {
            var a = answer.Trim();
            if (a.Length == 0 || a.Length > 200000) return "The answer is required.";
            f.Answer = a;
        }
        return null;
    }

    /// <summary>What goes to the page. The session ids are stored comma-separated; invalid ones are skipped.</summary>
    private static object FaqDto(FaqSuggestion f) => new
    {
        id = f.FaqSuggestionId,
        f.Question,
        f.Answer,
        f.Status,
        f.Source,
        sessionIds = (f.SessionIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var n) ? n : 0).Where(i => i > 0),
        f.Occurrences,
        f.CreatedAt,
        f.ReviewedAt,
        f.ReviewedBy,
        f.ArticleId
    };

    // ---- Content gaps -------------------------------------------------------

    /// <summary>
    /// The questions the bot could not answer in a window, grouped into clusters of similar
    /// questions, with a count per reason overall and per cluster.
    /// </summary>
    [HttpGet("content-gaps")]
    [Authorize(Policy = "perm:kb.manage")]
    public async Task<IActionResult> ContentGaps([FromQuery] DateTime? from, [FromQuery] DateTime? to, [FromQuery] bool includeHandled, CancellationToken ct)
    {
        var end = to ?? DateTime.UtcNow;
        var start = from ?? end.AddDays(-30);
        // A range that is reversed or longer than 366 days gets a single error message. At most
        // 5000 gaps are read.
        if (start > end || (end - start).TotalDays > MaxRangeDays)
            return BadRequest(new { error = $"Choose a range of at most {MaxRangeDays} days." });

        var gaps = await _repo.GetContentGapsAsync(start, end, includeHandled, 5000, ct);
        var clusters = QuestionClusterer.Cluster(gaps.Select(g => new ClusterInput(g.AiContentGapId, g.Question, g.AskedAt)), 0.5, 5, 100);
        // Every clustered id comes from gaps, so the byId lookups below are expected to find their
        // key. A duplicate AiContentGapId would make ToDictionary throw.
        var byId = gaps.ToDictionary(g => g.AiContentGapId);

        return Ok(new
        {
            from = start,
            to = end,
            total = gaps.Count,
            byReason = gaps.GroupBy(g => g.Reason).ToDictionary(g => g.Key, g => g.Count()),
            clusters = clusters.Select(c => new
            {
                c.Label,
                c.Count,
                c.Examples,
                c.Ids,
                c.LastAskedAt,
                reasons = c.Ids.Select(i => byId[i].Reason).GroupBy(r => r).ToDictionary(g => g.Key, g => g.Count()),
                faqSuggestionId = c.Ids.Select(i => byId[i].FaqSuggestionId).FirstOrDefault(x => x.HasValue)
            })
        });
    }

    /// <summary>
    /// Drafts one proposal from a set of gaps. The proposal goes to the review list like any
    /// other; nothing is published.
    /// </summary>
    [HttpPost("content-gaps/draft")]
    [Authorize(Policy = "perm:kb.manage")]
    [RequiresFeature(PaidFeature.AuditExport)]
    public async Task<IActionResult> DraftFromGaps([FromBody] GapIdsRequest? req, [FromServices] FaqGenerationService generator, CancellationToken ct)
    {
        // Duplicate ids are removed before the cap is applied, so up to 200 distinct gaps go to
        // the provider. Ids that do not exist simply drop out, and 404 comes only when none are
        // found.
        var ids = (req?.Ids ?? new List<int>()).Distinct().Take(200).ToList();
        if (ids.Count == 0) return BadRequest(new { error = "ids is required." });

        var gaps = await _repo.GetContentGapsByIdAsync(ids, ct);
        if (gaps.Count == 0) return NotFound();

        // The provider check comes after the ids and gaps are validated, so a bad request gets a
        // 400 or 404 even on a server with no provider.
        var notConfigured = NotConfigured();
        if (notConfigured != null) return notConfigured;

        try
        {
            var (suggestion, note) = await generator.DraftFromGapsAsync(_copilot!, gaps, Me(), ct);
            // A null suggestion means the provider answered but no draft could be built from the
            // reply. That gives a 502, which is kept apart from the 503 for a provider that never
            // answered.
            if (suggestion == null)
                return StatusCode(StatusCodes.Status502BadGateway,
                    new { error = "The AI did not return a usable draft. Try again.", code = "ai_no_draft" });

            await _audit.RecordAsync(HttpContext, "ai.content-gap.draft", suggestion.FaqSuggestionId.ToString(), $"{gaps.Count} question(s)", ct);
            return Ok(new { proposal = FaqDto(suggestion), note });
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException or JsonException) && !ct.IsCancellationRequested)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable,
                new { error = "The AI provider did not answer. Try again in a moment.", code = "ai_unavailable" });
        }
    }

    /// <summary>Dismisses a set of gaps so they no longer show up unless handled ones are asked for.</summary>
    [HttpPost("content-gaps/dismiss")]
    [Authorize(Policy = "perm:kb.manage")]
    public async Task<IActionResult> DismissGaps([FromBody] GapIdsRequest? req, CancellationToken ct)
    {
        // Dismissal allows up to 1000 distinct ids, five times the drafting limit, since no
        // provider call is made.
        var ids = (req?.Ids ?? new List<int>()).Distinct().Take(1000).ToList();
        if (ids.Count == 0) return BadRequest(new { error = "ids is required." });
        var count = await _repo.MarkContentGapsAsync(ids, null, true, ct);
        return Ok(new { count });
    }

    // ---- Bot audience -------------------------------------------------------

    [HttpGet("bot-audience")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> GetAudience([FromServices] ISettingsRepository settings, CancellationToken ct)
    {
        var cfg = BotAudience.Parse(await settings.LoadSettingAsync("Chatbot.Audience", ct));
        return Ok(new { cfg.Mode, cfg.Pages, cfg.Departments });
    }

    /// <summary>
    /// Sets who the bot answers for: <c>no_agents</c> (the default), <c>all</c>, <c>pages</c> or
    /// <c>departments</c>. Stored as JSON under one key so adding a mode is one validation branch
    /// and one place in the admin page — the controller stays thin.
    /// </summary>
    [HttpPut("bot-audience")]
    [Authorize(Roles = "Admin")]
    [RequiresFeature(PaidFeature.AuditExport)]
    public async Task<IActionResult> SetAudience([FromBody] AudienceRequest? req, [FromServices] ISettingsRepository settings, CancellationToken ct)
    {
        if (req == null) return BadRequest(new { error = "Request body is required." });
        // A missing mode falls back to no_agents, the documented default.
        var mode = (req.Mode ?? "no_agents").Trim().ToLowerInvariant();
        var err = BotAudience.Validate(mode, req.Pages, req.Departments);
        if (err != null) return BadRequest(new { error = err });

        var json = BotAudience.Serialize(mode, req.Pages, req.Departments);
        await settings.SaveSettingAsync("Chatbot.Audience", json, ct);
        // Only the first 400 characters of the JSON go to the audit log, so long page or
        // department lists are cut there.
        await _audit.RecordAsync(HttpContext, "ai.bot-audience", mode, json.Length > 400 ? json.Substring(0, 400) : json, ct);

        // The response is parsed back from the stored JSON, so it shows what Parse makes of the
        // saved value rather than echoing the request.
        var cfg = BotAudience.Parse(json);
        return Ok(new { cfg.Mode, cfg.Pages, cfg.Departments });
    }

    // ---- Actions ------------------------------------------------------------

    [HttpGet("tools")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> ListTools(CancellationToken ct)
        => Ok((await _repo.GetToolsAsync(ct)).Select(ToolDto));

    [HttpGet("tools/calls")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> ToolCalls([FromQuery] int? toolId, CancellationToken ct)
    {
        var calls = await _repo.GetToolCallsAsync(toolId, 200, ct);
        return Ok(calls.Select(l => new { id = l.AiToolCallLogId, l.AiToolId, l.ToolName, l.ConversationKey, l.Arguments, l.StatusCode, l.Success, l.Error, l.DurationMs, l.ResponseBytes, l.CalledAt }));
    }

    /// <summary>A new action, validated field by field like an update.</summary>
    [HttpPost("tools")]
    [Authorize(Roles = "Admin")]
    [RequiresFeature(PaidFeature.Webhooks)]
    public async Task<IActionResult> CreateTool([FromBody] ToolRequest? req, [FromServices] AiToolService tools, CancellationToken ct)
    {
        if (req == null) return BadRequest(new { error = "Request body is required." });
        // The count is read separately from the insert, so two concurrent creates can both pass at
        // 24 tools.
        if ((await _repo.GetToolsAsync(ct)).Count >= 25)
            return BadRequest(new { error = "At most 25 tools." });

        var tool = new AiTool { CreatedAt = DateTime.UtcNow };
        var invalid = await ApplyToolAsync(tool, req, tools, true, ct);
        if (invalid != null) return invalid;

        tool = await _repo.AddToolAsync(tool, ct);
        // Each change to a tool is followed by Invalidate, so the service does not go on using a
        // tool definition that has since changed or been deleted.
        tools.Invalidate();
        await _audit.RecordAsync(HttpContext, "ai.tool.create", tool.Name, AuditDetails(tool), ct);
        return Ok(ToolDto(tool));
    }

    [HttpPut("tools/{id:int}")]
    [Authorize(Roles = "Admin")]
    [RequiresFeature(PaidFeature.Webhooks)]
    public async Task<IActionResult> UpdateTool(int id, [FromBody] ToolRequest? req, [FromServices] AiToolService tools, CancellationToken ct)
    {
        if (req == null) return BadRequest(new { error = "Request body is required." });
        var tool = await _repo.GetToolAsync(id, ct);
        if (tool == null) return NotFound();

        var invalid = await ApplyToolAsync(tool, req, tools, false, ct);
        if (invalid != null) return invalid;
        tool.UpdatedAt = DateTime.UtcNow;
        await _repo.UpdateToolAsync(tool, ct);
        tools.Invalidate();
        await _audit.RecordAsync(HttpContext, "ai.tool.update", tool.Name, AuditDetails(tool), ct);
        return Ok(ToolDto(tool));
    }

    /// <summary>Only touches the switch. Turning a tool on needs the Webhooks feature; turning it off never does.</summary>
    [HttpPost("tools/{id:int}/enabled")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> SetToolEnabled(int id, [FromBody] EnabledRequest? req, [FromServices] AiToolService tools, CancellationToken ct)
    {
        if (req == null) return BadRequest(new { error = "Request body is required." });
        // A tool stays saved when the license no longer covers it, and its config carries a
        // credential. Turning one off is allowed any time; turning one on while Webhooks is
        // unlicensed is refused.
        if (req.Enabled) { var gate = PaidFeatureResponse.Check(_gate, PaidFeature.Webhooks); if (gate != null) return gate; }
        var tool = await _repo.GetToolAsync(id, ct);
        if (tool == null) return NotFound();
        tool.Enabled = req.Enabled;
        tool.UpdatedAt = DateTime.UtcNow;
        await _repo.UpdateToolAsync(tool, ct);
        tools.Invalidate();
        await _audit.RecordAsync(HttpContext, req.Enabled ? "ai.tool.enable" : "ai.tool.disable", tool.Name, null, ct);
        return Ok(ToolDto(tool));
    }

    [HttpDelete("tools/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteTool(int id, [FromServices] AiToolService tools, CancellationToken ct)
    {
        var tool = await _repo.GetToolAsync(id, ct);
        if (tool == null) return NotFound();
        await _repo.DeleteToolAsync(id, ct);
        tools.Invalidate();
        await _audit.RecordAsync(HttpContext, "ai.tool.delete", tool.Name, null, ct);
        return Ok(new { success = true });
    }

    /// <summary>
    /// Runs the tool once with the given arguments, for the "does it answer?" button. The outcome
    /// is audited, so an admin can see their own test.
    /// </summary>
    [HttpPost("tools/{id:int}/test")]
    [Authorize(Roles = "Admin")]
    [RequiresFeature(PaidFeature.Webhooks)]
    public async Task<IActionResult> TestTool(int id, [FromBody] ToolTestRequest? req, [FromServices] AiToolService tools, CancellationToken ct)
    {
        var tool = await _repo.GetToolAsync(id, ct);
        if (tool == null) return NotFound();

        // Unlike SetToolEnabled, this does not look at tool.Enabled, so a disabled tool can still
        // be tested. A missing body passes null arguments through to RunAsync.
        var result = await tools.RunAsync(tool, req?.Arguments, "test", ct, "bot");
        await _audit.RecordAsync(HttpContext, "ai.tool.test", tool.Name, result.IsError ? "error" : "ok", ct);
        return Ok(new { success = !result.IsError, content = result.Content });
    }

    /// <summary>
    /// Applies a request's fields to a tool, validating each one. A field not sent is left alone.
    /// </summary>
    private async Task<IActionResult?> ApplyToolAsync(AiTool tool, ToolRequest req, AiToolService tools, bool isNew, CancellationToken ct)
    {
        if (isNew || req.Name != null)
        {
            var name = req.Name?.Trim();
            if (!AiToolRules.IsValidName(name))
                return BadRequest(new { error = "The name must start with a letter and use letters, digits, _ or - (64 at most)." });
            if (await _repo.ToolNameTakenAsync(name!, isNew ? null : tool.AiToolId, ct))
                return Conflict(new { error = "A tool with that name exists." });
            tool.Name = name!;
        }
        if (isNew || req.Description != null)
        {
            var d = req.Description?.Trim();
            if (string.IsNullOrEmpty(d) || d!.Length > 1000)
                return BadRequest(new { error = "The description tells the model when to use the tool (1000 characters at most)." });
            tool.Description = d;
        }
        if (isNew || req.Method != null)
        {
            var m = (req.Method ?? "GET").Trim().ToUpperInvariant();
            if (!AiToolRules.Methods.Contains(m))
                return BadRequest(new { error = "method must be GET, POST, PUT, PATCH or DELETE." });
            tool.Method = m;
        }
        // The inputs come two ways: the Parameters list (what the dialog sends) or a raw JSON-Schema
        // string (kept so an older client still saves). The Parameters list wins — it carries the
        // sensitivity the schema doesn't.
        if (req.Parameters != null)
        {
            if (req.Parameters.Any(p => p == null))
                return BadRequest(new { error = "A parameter is empty." });
            var problem = AiActionRules.ValidateParams(req.Parameters);
            if (problem != null) return BadRequest(new { error = problem });
            tool.ParamsJson = AiActionRules.SerializeParams(req.Parameters);
            tool.ParametersSchema = AiActionRules.BuildSchema(req.Parameters);
        }
        else if (req.ParametersSchema != null || isNew)
        {
            if (req.ParametersSchema == null)
            {
                // A new tool defaults to no inputs; `null` from an update means "leave it" and
                // was already handled by the guard above.
                tool.ParamsJson = "[]";
                tool.ParametersSchema = AiActionRules.BuildSchema(Array.Empty<AiActionParam>());
            }
            else
            {
                // An update that sends an empty or whitespace schema resets the tool to an object
                // with no properties, rather than being refused.
                var schema = string.IsNullOrWhiteSpace(req.ParametersSchema) ? "{\"type\":\"object\",\"properties\":{}}" : req.ParametersSchema.Trim();
                var invalid = AiToolRules.ValidateSchema(schema);
                if (invalid != null) return BadRequest(new { error = invalid });
                tool.ParametersSchema = schema;
                tool.ParamsJson = null;
            }
        }
        if (isNew || req.UrlTemplate != null)
        {
            var url = req.UrlTemplate?.Trim();
            var invalid = AiToolRules.ValidateUrlTemplate(url);
            if (invalid != null) return BadRequest(new { error = invalid });
            // The SSRF checks the webhooks use — a tool is configuration an admin saves, so the
            // same refusal list applies unless private targets were deliberately allowed.
            if (!WebhookTarget.Validate(AiToolRules.SampleUrl(url), tools.AllowPrivateTargets, out var reason))
                return BadRequest(new { error = $"URL refused: it {reason}. Set Webhooks:AllowPrivateTargets if this service is deliberately internal.", code = "ssrf_refused" });
            tool.UrlTemplate = url!;
        }

        // The inputs the URL refers to must all be declared, or the model would have to invent them.
        var effectiveParams = AiToolService.ParamsOf(tool);
        if (effectiveParams != null)
        {
            var gap = AiActionRules.ValidateTemplate(tool.UrlTemplate, effectiveParams);
            if (gap != null) return BadRequest(new { error = gap });
        }

        // The fields the bot may see.
        if (req.ResponseFields != null)
        {
            var (fields, fieldsError) = AiActionRules.ParseResponseFields(req.ResponseFields);
            if (fieldsError != null) return BadRequest(new { error = fieldsError });
            // Stored one per line so titles and emails (which contain commas) round-trip intact.
            tool.ResponseFields = fields.Count == 0 ? null : string.Join("\n", fields);
        }
        if (req.IsWrite.HasValue)
        {
            tool.IsWrite = req.IsWrite.Value;
        }
        else if (isNew)
        {
            tool.IsWrite = AiActionRules.DefaultIsWrite(tool.Method);
        }

        if (req.ApprovalMode != null)
        {
            var mode = req.ApprovalMode.Trim().ToLowerInvariant();
            if (!AiApprovalModes.IsValid(mode)) return BadRequest(new { error = "approvalMode must be none, agent or visitor." });
            tool.ApprovalMode = mode;
        }
        else if (isNew)
        {
            tool.ApprovalMode = AiActionRules.DefaultApproval(tool.IsWrite);
        }

        if (req.MaxCallsPerDay.HasValue || isNew)
            tool.MaxCallsPerDay = AiActionRules.ClampCallsPerDay(req.MaxCallsPerDay);
        if (req.TimeoutSeconds.HasValue || isNew)
            tool.TimeoutSeconds = AiToolRules.ClampTimeout(req.TimeoutSeconds ?? 10);

        if (req.Enabled.HasValue) tool.Enabled = req.Enabled.Value;

        if (req.Headers != null || isNew)
        {
            // A new tool merges onto nothing. An update merges the sent headers onto the stored
            // ones, so a header that is left out keeps its secret value, which ToolDto never
            // returns.
            var merged = tools.MergeHeaders(isNew ? null : tool.HeadersJson, req.Headers ?? new Dictionary<string, string>(), out var headerError);
            if (headerError != null) return BadRequest(new { error = headerError });
            tool.HeadersJson = merged;
        }
        return null;
    }

    /// <summary>What goes to the page. Header names are listed; their values are never sent.</summary>
    private static object ToolDto(AiTool t) => new
    {
        id = t.AiToolId,
        t.Name,
        t.Description,
        parametersSchema = t.ParametersSchema,
        // The inputs in the form the UI edits; the schema above stays alongside it.
        parameters = AiToolService.ParamsOf(t),
        responseFields = t.ResponseFields ?? "",
        t.ApprovalMode,
        t.IsWrite,
        t.MaxCallsPerDay,
        t.Method,
        t.UrlTemplate,
        headers = AiToolRules.HeaderNames(t.HeadersJson).ToDictionary(n => n, _ => "********"),
        t.TimeoutSeconds,
        t.Enabled,
        t.CreatedAt,
        t.UpdatedAt
    };

    private static string AuditDetails(AiTool t)
        => $"{t.Method} {HostOf(t.UrlTemplate)}; approval={t.ApprovalMode}; write={t.IsWrite}; perDay={t.MaxCallsPerDay}; "
         + "inputs=" + string.Join(",", AiToolService.ParamsOf(t)?.Select(p => p.Name + ":" + p.Type + (p.Sensitive ? "*" : "")) ?? new[] { "schema" }) + "; "
         + "fields=" + (t.ResponseFields ?? "").Replace('\n', ',');

    /// <summary>
    /// The host for the log — never the path, which may carry an ID the conversation produced.
    /// </summary>
    private static string HostOf(string? url)
        => Uri.TryCreate(AiToolRules.SampleUrl(url), UriKind.Absolute, out var u) ? u.Host : "?";

    // ---- Usage ----------------------------------------------------------------

    [HttpGet("usage")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Usage([FromQuery] int? days, [FromServices] AiUsageRecorder recorder, CancellationToken ct)
    {
        // A days value of 0 or less becomes 1, and values above 366 become 366. With span 30, from
        // is 29 days before today, so today counts as one of the 30 days.
        var span = Math.Clamp(days ?? 30, 1, MaxRangeDays);
        // Flushing first includes usage that has been recorded but not yet written out.
        await recorder.FlushAsync(ct);
        var to = DateTime.UtcNow.Date;
        var from = to.AddDays(-(span - 1));
        var rows = await _repo.GetUsageAsync(from, to, ct);
        return Ok(new
        {
            from,
            to,
            configured = _copilot != null,
            provider = _copilot?.ProviderName,
            totals = new
            {
                calls = rows.Sum(r => r.Calls),
                failures = rows.Sum(r => r.Failures),
                inputTokens = rows.Sum(r => r.InputTokens),
                outputTokens = rows.Sum(r => r.OutputTokens)
            },
            byFeature = rows.GroupBy(r => r.Feature).OrderByDescending(g => g.Sum(r => r.Calls))
                .Select(g => new { feature = g.Key, calls = g.Sum(r => r.Calls), failures = g.Sum(r => r.Failures), inputTokens = g.Sum(r => r.InputTokens), outputTokens = g.Sum(r => r.OutputTokens) }),
            rows = rows.Select(r => new { day = r.Day.ToString("yyyy-MM-dd"), r.Feature, r.Provider, r.Calls, r.Failures, r.InputTokens, r.OutputTokens })
        });
    }

    private IActionResult? NotConfigured()
        => _copilot != null ? null : StatusCode(StatusCodes.Status503ServiceUnavailable,
            new { error = "No AI provider is configured on this server. An administrator sets Chatbot:Enabled, Provider and the API key in appsettings.json.", code = "ai_not_configured" });

    /// <summary>
    /// Null when the caller has no NameIdentifier claim. It is then stored as the author or
    /// reviewer as it stands.
    /// </summary>
    private string? Me() => User.FindFirstValue(ClaimTypes.NameIdentifier);

    // ---- DTOs -------------------------------------------------------------

    public sealed class GenerateRequest
    {
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public List<string>? Labels { get; set; }
        public int MaxConversations { get; set; }
    }

    public sealed class FaqEditRequest
    {
        public string? Question { get; set; }
        public string? Answer { get; set; }
    }

    public sealed class AcceptRequest
    {
        public int PortalId { get; set; }
        public int? CategoryId { get; set; }
        public string? Locale { get; set; }
        public string? Question { get; set; }
        public string? Answer { get; set; }
    }

    public sealed class GapIdsRequest
    {
        public List<int>? Ids { get; set; }
    }

    public sealed class AudienceRequest
    {
        public string? Mode { get; set; }
        /// <summary>Relative pages the bot may answer on, for <c>pages</c> mode.</summary>
        public List<string>? Pages { get; set; }
        /// <summary>Department ids the bot may answer for, for <c>departments</c> mode.</summary>
        public List<string>? Departments { get; set; }
    }

    public sealed class ToolRequest
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? ParametersSchema { get; set; }
        public string? Method { get; set; }
        public string? UrlTemplate { get; set; }
        public Dictionary<string, string>? Headers { get; set; }
        public int? TimeoutSeconds { get; set; }
        public bool? Enabled { get; set; }
        /// <summary>The inputs, as the dialog edits them. Use this <i>or</i> <see cref="ParametersSchema"/>.</summary>
        public List<AiActionParam>? Parameters { get; set; }
        public string? ResponseFields { get; set; }
        public string? ApprovalMode { get; set; }
        public bool? IsWrite { get; set; }
        public int? MaxCallsPerDay { get; set; }
    }

    public sealed class ToolTestRequest
    {
        public string? Arguments { get; set; }
    }

    public sealed class EnabledRequest
    {
        public bool Enabled { get; set; }
    }
}
