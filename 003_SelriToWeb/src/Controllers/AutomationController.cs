/*
 * Serves the admin API under api/v1/automation, behind the automation.manage policy. It covers
 * automation rules, their run history, reference data for the rule editor, agent assignment
 * settings and SLA policies. Rule writes go through BuildAsync, which normalizes and validates the
 * request. They then persist through the repository, invalidate the shared AutomationRuleCache and
 * record an audit entry, in that order. Update, enable and delete first ask
 * AutomationValidation.MayChange about the stored rule's actions. Assignment and SLA settings are
 * strings stored under fixed keys in the settings repository, and each save endpoint answers by
 * calling its matching GET.
 */
using System.Security.Claims;
using SelriTo.Core.Automation;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>Administration of the automation rules (admin API).</summary>
[ApiController]
[Route("api/v1/automation")]
[Authorize(Policy = "perm:automation.manage")]
public class AutomationController : ControllerBase
{
    private readonly IAutomationRepository _repo;
    private readonly ISettingsRepository _settings;
    private readonly IDepartmentRepository _departments;
    private readonly AutomationValidation _validation;
    private readonly AuditLogService _audit;
    /// <summary>
    /// Optional service that may be null; every use below goes through ?. or ??, so the assignment
    /// endpoints still answer without it.
    /// </summary>
    private readonly AutoAssignmentService? _autoAssign;
    private readonly AutomationRuleCache _cache;
    private readonly IFeatureGate _gate;

    /// <summary>
    /// autoAssign defaults to null, so the controller can still be constructed when no
    /// AutoAssignmentService is supplied.
    /// </summary>
    public AutomationController(IAutomationRepository repo, ISettingsRepository settings,
        IDepartmentRepository departments, AutomationValidation validation,
        AuditLogService audit, AutomationRuleCache cache, IFeatureGate gate,
        AutoAssignmentService? autoAssign = null)
    {
        _cache = cache; _gate = gate;
        _repo = repo;
        _settings = settings;
        _departments = departments;
        _validation = validation;
        _audit = audit;
        _autoAssign = autoAssign;
    }

    // ─── Rules ───

    [HttpGet("rules")]
    public async Task<IActionResult> GetRules(CancellationToken ct)
    {
        var rules = await _repo.GetRulesAsync(ct);
        // Each rule is shaped by RuleDto with the current User, so canModify in the response
        // reflects this caller and not the rule's creator.
        return Ok(rules.Select(r => RuleDto(r, User)));
    }

    [HttpGet("rules/{id:int}")]
    public async Task<IActionResult> GetRule(int id, CancellationToken ct)
    {
        var rule = await _repo.GetRuleAsync(id, ct);
        return rule == null ? NotFound() : Ok(RuleDto(rule, User));
    }

    [HttpPost("rules")]
    [RequiresFeature(PaidFeature.AutomationRules)]
    public async Task<IActionResult> CreateRule([FromBody] RuleRequest request, CancellationToken ct)
    {
        // The existing rules are read once and used twice: for the 200-rule cap before validation,
        // and for the next sort order.
        var existing = await _repo.GetRulesAsync(ct);
        if (existing.Count >= 200)
            return BadRequest(new { error = "At most 200 rules." });

        var (error, rule) = await BuildAsync(request, current: null, ct);
        if (error != null) return BadRequest(new { error });

        // rule is non-null here because BuildAsync only returns a null error together with a built
        // rule. New rules go after the highest sort order in steps of 10. For example, existing
        // orders 10, 20 and 50 give 60, and the first rule ever gets 10.
        rule!.SortOrder = existing.Count == 0 ? 10 : existing.Max(r => r.SortOrder) + 10;
        // FindFirstValue returns null when the caller has no NameIdentifier claim, so CreatedBy
        // can be stored as null.
        rule.CreatedBy = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        rule.CreatedAt = rule.UpdatedAt = DateTime.UtcNow;

        var created = await _repo.CreateRuleAsync(rule, ct);
        // The cache is invalidated only after the repository write has succeeded, and the same
        // follows every write that changes rules.
        _cache.Invalidate();
        await _audit.RecordAsync(HttpContext, "automation.rule.create", created.RuleId.ToString(),
            created.Name + " (" + created.EventName + ")", ct);
        return Ok(RuleDto(created, User));
    }

    [HttpPut("rules/{id:int}")]
    [RequiresFeature(PaidFeature.AutomationRules)]
    public async Task<IActionResult> UpdateRule(int id, [FromBody] RuleRequest request, CancellationToken ct)
    {
        var current = await _repo.GetRuleAsync(id, ct);
        if (current == null) return NotFound();
        // The permission check runs against the actions already stored, before the request is
        // looked at. The new actions are checked separately inside BuildAsync, so a caller needs
        // permission for both the old and the new rule.
        if (!AutomationValidation.MayChange(User, AutomationRules.ParseActions(current.ActionsJson)))
            return Forbidden("Only an administrator can change a rule that sends webhooks or email.");

        // Passing current lets omitted Enabled and OncePerConversation keep their stored values
        // instead of falling back to the create defaults.
        var (error, rule) = await BuildAsync(request, current, ct);
        if (error != null) return BadRequest(new { error });

        // BuildAsync returns a fresh object, so identity, sort position and creation data are
        // copied back from the stored row. As a result, an update can never move a rule in the
        // order.
        rule!.RuleId = id;
        rule.SortOrder = current.SortOrder;
        rule.CreatedBy = current.CreatedBy;
        rule.CreatedAt = current.CreatedAt;
        rule.UpdatedAt = DateTime.UtcNow;
        await _repo.UpdateRuleAsync(rule, ct);
        _cache.Invalidate();
        await _audit.RecordAsync(HttpContext, "automation.rule.update", id.ToString(),
            $"{rule.Name} ({rule.EventName}), enabled={rule.Enabled}", ct);
        return Ok(RuleDto(rule, User));
    }

    [HttpPost("rules/{id:int}/enabled")]
    public async Task<IActionResult> SetEnabled(int id, [FromBody] EnabledRequest request, CancellationToken ct)
    {
        // The body is bound as a record with a non-nullable bool, so this null check covers a
        // missing or empty body.
        if (request == null) return BadRequest(new { error = "Request body is required." });
        // Only switching a rule on is gated by the paid feature; switching it off passes even when
        // the gate would block.
        if (request.Enabled)
        {
            var gate = PaidFeatureResponse.Check(_gate, PaidFeature.AutomationRules);
            if (gate != null) return gate;
        }

        var rule = await _repo.GetRuleAsync(id, ct);
        if (rule == null) return NotFound();
        if (!AutomationValidation.MayChange(User, AutomationRules.ParseActions(rule.ActionsJson)))
            return Forbidden("Only an administrator can change a rule that sends webhooks or email.");

        // When the rule is already in the requested state, nothing is written, the cache is left
        // alone and no audit entry is made. The call still answers 200 with the rule.
        if (rule.Enabled != request.Enabled)
        {
            rule.Enabled = request.Enabled;
            rule.UpdatedAt = DateTime.UtcNow;
            await _repo.UpdateRuleAsync(rule, ct);
            _cache.Invalidate();
            await _audit.RecordAsync(HttpContext, request.Enabled ? "automation.rule.enable" : "automation.rule.disable",
                id.ToString(), rule.Name, ct);
        }
        return Ok(RuleDto(rule, User));
    }

    [HttpDelete("rules/{id:int}")]
    public async Task<IActionResult> DeleteRule(int id, CancellationToken ct)
    {
        var rule = await _repo.GetRuleAsync(id, ct);
        if (rule == null) return NotFound();
        if (!AutomationValidation.MayChange(User, AutomationRules.ParseActions(rule.ActionsJson)))
            return Forbidden("Only an administrator can delete a rule that sends webhooks or email.");

        // Unlike create, update and reorder, delete carries no RequiresFeature attribute, so only
        // the policy and MayChange stand in its way.
        await _repo.DeleteRuleAsync(id, ct);
        _cache.Invalidate();
        await _audit.RecordAsync(HttpContext, "automation.rule.delete", id.ToString(), rule.Name, ct);
        return Ok(new { success = true });
    }

    [HttpPost("rules/reorder")]
    [RequiresFeature(PaidFeature.AutomationRules)]
    public async Task<IActionResult> Reorder([FromBody] ReorderRequest request, CancellationToken ct)
    {
        // The list must be non-empty, hold at most 200 ids and contain no duplicates. For example,
        // [3, 5, 3] is rejected because Distinct gives 2 against a count of 3. The ids are passed
        // to ReorderRulesAsync without being compared to the stored rules here.
        if (request?.RuleIds == null || request.RuleIds.Count == 0)
            return BadRequest(new { error = "ruleIds is required." });
        if (request.RuleIds.Count > 200 ||
            request.RuleIds.Distinct().Count() != request.RuleIds.Count)
            return BadRequest(new { error = "ruleIds must list each rule once." });

        await _repo.ReorderRulesAsync(request.RuleIds, ct);
        _cache.Invalidate();
        await _audit.RecordAsync(HttpContext, "automation.rule.reorder", "rules",
            string.Join(",", request.RuleIds), ct);
        // The rules are read again after reordering, so the response carries the sort orders the
        // repository assigned.
        var rules = await _repo.GetRulesAsync(ct);
        return Ok(rules.Select(r => RuleDto(r, User)));
    }

    // ─── Runs ───

    [HttpGet("runs")]
    public async Task<IActionResult> GetRuns([FromQuery] int? ruleId, [FromQuery] int? sessionId,
        [FromQuery] int top = 100, CancellationToken ct = default)
    {
        // top is clamped to 1-500: 0 becomes 1, 1000 becomes 500, and an omitted value stays at
        // 100.
        var runs = await _repo.GetRunsAsync(ruleId, sessionId, Math.Clamp(top, 1, 500), ct);
        return Ok(runs);
    }

    // ─── Reference data for the UI ───

    [HttpGet("templates")]
    public IActionResult GetTemplates() => Ok(Templates);

    /// <summary>
    /// Read-only lists for the rule editor. adminOnlyActions is the subset of RuleActions that
    /// IsAdminOnly accepts, the same test RuleDto uses for hasAdminActions.
    /// </summary>
    [HttpGet("meta")]
    public IActionResult GetMeta() => Ok(new
    {
        events = AutomationRules.Events,
        operators = AutomationRules.ConditionOperators
            .Select(kv => new { op = kv.Key, values = kv.Value }),
        actions = AutomationRules.RuleActions,
        macroActions = AutomationRules.MacroActions,
        adminOnlyActions = AutomationRules.RuleActions.Where(AutomationRules.IsAdminOnly),
        statuses = ConversationState.Statuses,
        priorities = ConversationState.Priorities,
        aiClassify = AiClassifyStatus(),
    });

    /// <summary>
    /// Availability of AI triage (<see cref="Services.Ai.AiTriageService"/>) - lets the rule editor
    /// show a clear hint when the action cannot do anything yet (no catalog, no provider).
    /// </summary>
    [HttpGet("ai-classify")]
    public IActionResult GetAiClassify() => Ok(AiClassifyStatus());

    /// <summary>
    /// Shared by GetMeta and GetAiClassify, so both report the same availability.
    /// </summary>
    private object AiClassifyStatus()
    {
        // The triage service is resolved from the request's services rather than injected, so a
        // server without it still builds the controller and gets null here.
        var service = HttpContext.RequestServices.GetService<Services.Ai.AiTriageService>();
        // A null reason means available. When the service is missing, a fixed reason is returned;
        // otherwise the service supplies its own reason or null.
        var reason = service == null ? "AI triage is not available on this server" : service.UnavailableReason();
        return new
        {
            available = reason == null,
            reason,
            outputs = SelriTo.Core.AI.AiTriage.Outputs,
            defaults = SelriTo.Core.AI.AiTriage.DefaultOutputs,
            sentiments = SelriTo.Core.AI.AiTriage.Sentiments,
            minimumConfidence = 0.7,
        };
    }

    /// <summary>Built-in starting points the UI offers on "new rule".</summary>
    private static readonly object[] Templates =
    [
        new
        {
            // These templates are only returned by GetTemplates, as built here; they are not run
            // through BuildAsync or stored. The ai-auto-triage entry fills Extra from a default
            // AiTriageSettings.
            id = "out-of-hours",
            name = "Out-of-hours auto-reply",
            description = "Answers a visitor who writes while you are closed (by the conversation's inbox's business hours), " +
                          "once per conversation. The free built-in away reply (Inboxes > Hours) does the same without a rule; " +
                          "when this rule has replied, the built-in one stays quiet.",
            eventName = "message_created",
            oncePerConversation = true,
            conditions = new[] { new RuleCondition { Field = "business_hours", Operator = "is", Value = "out" } },
            actions = new[] {
                new RuleAction { Type = "send_message",
                      Value = "Thanks for your message, {name}. We're outside our opening hours right now, so a " +
                              "reply may take a little longer - we'll get back to you as soon as we're open." },
                new RuleAction { Type = "add_note", Value = "Visitor wrote outside opening hours; an automatic reply was sent." },
            },
        },
        new
        {
            id = "urgent-keywords",
            name = "Raise priority on urgent words",
            description = "Marks the conversation high priority when the visitor says it is urgent.",
            eventName = "message_created",
            oncePerConversation = false,
            conditions = new[] {
                new RuleCondition { Field = "message", Operator = "contains", Value = "urgent, asap, emergency, down" },
                new RuleCondition { Field = "priority", Operator = "is_not", Value = "urgent" },
            },
            actions = new[] { new RuleAction { Type = "set_priority", Value = "high" } },
        },
        new
        {
            id = "vip-contact",
            name = "VIP contacts first",
            description = "New conversations from contacts whose 'vip' attribute is true become urgent.",
            eventName = "conversation_created",
            oncePerConversation = true,
            conditions = new[] {
                new RuleCondition { Field = "contact_attribute", Operator = "is", Key = "vip", Value = "true" },
            },
            actions = new[] { new RuleAction { Type = "set_priority", Value = "urgent" } },
        },
        new
        {
            id = "ai-auto-triage",
            name = "Auto-triage new conversations (AI)",
            description = "When the visitor first writes, the AI assistant picks labels from your own, the sentiment and a " +
                          "priority, and adds a private note saying what it set and why. Runs in the background once per " +
                          "conversation; needs Premium and a configured AI provider. Switch to 'suggest only' to get the note " +
                          "without changes.",
            eventName = "message_created",
            oncePerConversation = true,
            conditions = Array.Empty<RuleCondition>(),
            actions = new[] { new RuleAction { Type = "ai_classify", Value = "apply",
                                    Extra = SelriTo.Core.AI.AiTriage.SerializeSettings(new SelriTo.Core.AI.AiTriageSettings()) } },
        },
    ];

    // ─── Shared build/validate ───

    /// <summary>Validates a rule request; <c>error</c> is set (and <c>rule</c> is null) when invalid.</summary>
    private async Task<(string? error, AutomationRule? rule)> BuildAsync(RuleRequest request,
        AutomationRule? current, CancellationToken ct)
    {
        // Checks run in a fixed order and the first failure is returned, so a request with several
        // problems reports only the earliest: name, description, event, conditions, actions, then
        // permissions.
        if (request == null) return ("Request body is required.", null);
        var name = AutomationRules.NormalizeName(request.Name);
        if (name == null) return ($"Name must be 1-{AutomationLimits.NameMax} characters.", null);
        // A whitespace-only or missing description becomes null. The 300-character limit applies
        // to the trimmed text.
        var description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
        if (description?.Length > 300)
            return ("Description must be 300 characters or fewer.", null);
        var eventName = AutomationRules.NormalizeEvent(request.EventName);
        if (eventName == null)
            return ($"Event must be one of: {string.Join(", ", AutomationRules.Events)}.", null);

        // A rule is either flat (all of the conditions) or grouped - the request
        // names the shape, the two are checked differently.
        RuleConditionSet set;
        // When Groups is present, Conditions is ignored and Match with Groups decides the set.
        // Otherwise the flat list is wrapped with AllOf, so both shapes are stored as one
        // RuleConditionSet.
        if (request.Groups != null)
        {
            var groupError = AutomationRules.ValidateConditionSet(request.Match, request.Groups, out set);
            if (groupError != null) return (groupError, null);
        }
        else
        {
            var error = AutomationRules.ValidateConditions(request.Conditions, out var conditions);
            if (error != null) return (error, null);
            set = RuleConditionSet.AllOf(conditions);
        }

        // The actions are validated in Rule scope, which can reject action types that are only
        // valid elsewhere, such as in macros.
        var actionError = AutomationRules.ValidateActions(request.Actions, ActionScope.Rule, out var actions);
        if (actionError != null) return (actionError, null);

        // Permission is checked on the validated actions as a shared rule with no owner. A refusal
        // comes back as an ordinary error string and reaches the caller as 400, not 403.
        var permError = await _validation.CheckActionsAsync(actions, User, isRule: true,
            shared: true, owner: null, ct);
        if (permError != null) return (permError, null);

        // Enabled falls back from the request, to the stored rule, to true, and
        // OncePerConversation falls back to false in the same way. For example, a create without
        // Enabled gives true, while an update without it on a disabled rule keeps false.
        var rule = new AutomationRule
        {
            Name = name,
            Description = description,
            EventName = eventName,
            ConditionsJson = AutomationRules.Serialize(set),
            ActionsJson = AutomationRules.Serialize(actions),
            Enabled = request.Enabled ?? (current?.Enabled ?? true),
            OncePerConversation = request.OncePerConversation ?? (current?.OncePerConversation ?? false),
        };
        return (null, rule);
    }

    /// <summary>
    /// The stored JSON is parsed on every call. Conditions are sent both flattened through
    /// AllConditions and as match plus groups, so a client can read either shape.
    /// </summary>
    private static object RuleDto(AutomationRule r, System.Security.Claims.ClaimsPrincipal user)
    {
        var actions = AutomationRules.ParseActions(r.ActionsJson);
        // Parsed once and read for conditions, match and groups below.
        var conditions = AutomationRules.ParseConditionSet(r.ConditionsJson);
        return new
        {
            r.RuleId,
            r.Name,
            r.Description,
            r.EventName,
            conditions = conditions.AllConditions.ToList(),
            match = conditions.Match,
            groups = conditions.Groups,
            actions,
            r.Enabled,
            r.OncePerConversation,
            r.SortOrder,
            r.CreatedBy,
            r.CreatedAt,
            r.UpdatedAt,
            hasAdminActions = actions.Any(a => AutomationRules.IsAdminOnly(a.Type)),
            canModify = AutomationValidation.MayChange(user, actions),
        };
    }

    /// <summary>
    /// Answers 403 with an error body in the same shape as the BadRequest replies, which Forbid()
    /// would not give.
    /// </summary>
    private ObjectResult Forbidden(string error) => StatusCode(StatusCodes.Status403Forbidden, new { error });

    /// <summary>
    /// Every field is nullable so that BuildAsync can tell omitted values apart. Match and Groups
    /// default to null, which selects the flat shape.
    /// </summary>
    public sealed record RuleRequest(string? Name, string? Description, string? EventName,
        List<RuleCondition>? Conditions, List<RuleAction>? Actions, bool? Enabled, bool? OncePerConversation,
        string? Match = null, List<RuleConditionGroup>? Groups = null);

    public sealed record EnabledRequest(bool Enabled);

    public sealed record ReorderRequest(List<int> RuleIds);

    // ─── Intelligent assignment and team targets ───

    /// <summary>The assignment settings: global flag, method, offer timeout and the per-department overrides.</summary>
    [HttpGet("assignment")]
    public async Task<IActionResult> GetAssignment(CancellationToken ct)
    {
        // Each setting is read as a raw string and handed to its own parser, which decides what an
        // absent or malformed value means.
        var overrides = AgentAssignment.ParseOverrides(
            await _settings.LoadSettingAsync("AutoAssign.DepartmentOverrides", ct));
        var global = AgentCapacity.ParseGlobal(
            await _settings.LoadSettingAsync("MaxSessions", ct));
        // An agent's own capacity is interpreted through ForTier, depending on whether the
        // ActiveLimits feature is enabled.
        var own = AgentCapacity.ForTier(
            AgentCapacity.Parse(await _settings.LoadSettingAsync("Agents.Capacity", ct)),
            _gate.IsEnabled(PaidFeature.ActiveLimits));

        // Every department: the list shows the full set, not just the rows
        // that carry an override.
        var departments = await _departments.GetAllAsync(ct);

        // Team targets, and the teams the editor can offer as targets.
        var targetsJson = await _settings.LoadSettingAsync("AutoAssign.Teams", ct);
        // Key 0 in the team targets is the global default target, and it is reported separately as
        // globalTarget. Other keys are department ids.
        var teamTargets = AgentAssignment.ParseTeamTargets(targetsJson);
        // Resolved optionally; with no team repository the team list is empty, and so is
        // defaultTeams.
        var teamRepo = HttpContext.RequestServices.GetService<ITeamRepository>();
        var teams = teamRepo != null ? await teamRepo.GetAllAsync(ct)
                                     : Array.Empty<(Team Team, IReadOnlyList<string> Members)>();

        var enabledRaw = await _settings.LoadSettingAsync("AutoAssign.Enabled", ct);
        return Ok(new
        {
            enabled = AgentAssignment.IsEnabled(enabledRaw),
            globalTarget = teamTargets.TryGetValue(0, out var defaultTeam) ? (int?)defaultTeam : null,
            defaultTeams = teams.Select(t => new
            {
                teamId = t.Team.TeamId,
                name = t.Team.Name,
                icon = t.Team.Icon,
                agentCount = t.Members.Count,
            }),
            tiered = _gate.IsEnabled(PaidFeature.IntelligentAssignment),
            method = AgentAssignment.NormalizeMethod(
                await _settings.LoadSettingAsync("AutoAssign.Method", ct)),
            offerTimeoutSeconds = AgentAssignment.ParseOfferTimeout(
                await _settings.LoadSettingAsync("AutoAssign.OfferTimeoutSeconds", ct)),
            globalCapacity = global,
            departments = departments.Select(d =>
            {
                // Departments without a stored override or team target report null, which the
                // editor can show as inherited.
                bool? ov = overrides.TryGetValue(d.DepartmentId, out var v) ? v : (bool?)null;
                int? tv = teamTargets.TryGetValue(d.DepartmentId, out var tg) ? tg : (int?)null;
                return new { departmentId = d.DepartmentId, name = d.DepartmentName,
                             enabled = ov, teamId = tv };
            }),
            agents = _autoAssign?.DescribeAgents(own, global)
                     ?? Array.Empty<object>(),
        });
    }

    /// <summary>
    /// Department and team maps are keyed by strings because JSON object keys are strings. A null
    /// value removes that department's entry.
    /// </summary>
    public sealed record AssignmentRequest(bool? Enabled, string? Method,
        int? OfferTimeoutSeconds, Dictionary<string, bool?> DepartmentOverrides,
        Dictionary<string, int?>? TeamTargets = null);

    /// <summary>
    /// Updates the assignment settings. Omitted fields are left as they are; a
    /// department override of <c>null</c> removes the row so the department falls
    /// back to the global flag.
    /// </summary>
    [HttpPut("assignment")]
    public async Task<IActionResult> SaveAssignment([FromBody] AssignmentRequest request, CancellationToken ct)
    {
        if (request == null) return BadRequest(new { error = "Request body is required." });

        // The method is trimmed and lowercased only for this check; NormalizeMethod produces the
        // stored value.
        if (request.Method != null && !AgentAssignment.Methods.Contains(request.Method.Trim().ToLowerInvariant()))
            return BadRequest(new { error = $"method must be one of: {string.Join(", ", AgentAssignment.Methods)}." });
        // The bounds are inclusive: 10 and 300 pass, while 9 and 301 are rejected.
        if (request.OfferTimeoutSeconds is { } timeout && (timeout < 10
                                                          || timeout > 300))
            return BadRequest(new { error = "offerTimeoutSeconds must be 10-300." });

        // Switching assignment on, globally or for a department, needs the paid feature.
        bool enabling = request.Enabled == true || (request.DepartmentOverrides != null
                        && request.DepartmentOverrides.Values.Any(v => v == true));
        // The gate applies when the request turns assignment on globally or for any department.
        // Turning it off, or sending null overrides, needs no paid feature.
        if (enabling) { var blocked = PaidFeatureResponse.Check(_gate, PaidFeature.IntelligentAssignment); if (blocked != null) return blocked; }

        // changed feeds the audit detail, one short entry per section written.
        var changed = new List<string>();
        // Each section is kept as it passes validation and all are written once every section has
        // passed, so a validation error in the department or team maps leaves the stored settings as
        // they were.
        var saves = new List<(string Name, string Value)>();
        if (request.Enabled is { } enabled)
        {
            saves.Add(("AutoAssign.Enabled", enabled ? "true" : "false"));
            changed.Add($"enabled={enabled}");
        }
        if (request.Method != null)
        {
            var method = AgentAssignment.NormalizeMethod(request.Method);
            saves.Add(("AutoAssign.Method", method));
            changed.Add($"method={method}");
        }
        if (request.OfferTimeoutSeconds is { } weight)
        {
            saves.Add(("AutoAssign.OfferTimeoutSeconds", weight.ToString()));
            changed.Add($"timeout={weight}");
        }

        // A key that is not an integer, or not an existing department, rejects the whole request
        // before anything is saved. The stored map is built only from this request, so departments
        // left out of it are not carried over from the earlier overrides.
        if (request.DepartmentOverrides != null)
        {
            var knownDepartments = (await _departments.GetAllAsync(ct))
                .Select(d => d.DepartmentId).ToHashSet();
            var overrides = new Dictionary<int, bool>();
            foreach (var (key, value) in request.DepartmentOverrides)
            {
                if (!int.TryParse(key, out var departmentId) || !knownDepartments.Contains(departmentId))
                    return BadRequest(new { error = $"Department '{key}' does not exist." });
                // A null value leaves the department out of the map, which is how an override is
                // removed.
                if (value.HasValue) overrides[departmentId] = value.Value;
            }
            saves.Add(("AutoAssign.DepartmentOverrides", AgentAssignment.SerializeOverrides(overrides)));
            changed.Add($"departments={overrides.Count}");
        }

        // Department key 0 is accepted without a lookup because it holds the global default
        // target.
        if (request.TeamTargets != null)
        {
            var knownDepartments = (await _departments.GetAllAsync(ct))
                .Select(d => d.DepartmentId).ToHashSet();
            var teamRepo = HttpContext.RequestServices.GetService<ITeamRepository>();
            // Without a team repository the known set is empty, so any non-null team id is
            // rejected.
            var knownTeams = teamRepo != null
                ? (await teamRepo.GetAllAsync(ct)).Select(t => t.Team.TeamId).ToHashSet()
                : new HashSet<int>();
            var targets = new Dictionary<int, int>();
            foreach (var (key, value) in request.TeamTargets)
            {
                if (!int.TryParse(key, out var departmentId)
                    || (departmentId != 0 && !knownDepartments.Contains(departmentId)))
                    return BadRequest(new { error = $"Department '{key}' does not exist." });
                // A null team drops the entry, so that department follows the default again.
                if (value is { } team)
                {
                    if (!knownTeams.Contains(team)) return BadRequest(new { error = $"Team '{team}' does not exist." });
                    targets[departmentId] = team;
                }
            }
            saves.Add(("AutoAssign.Teams", AgentAssignment.SerializeTeamTargets(targets)));
            changed.Add($"teams={targets.Count}");
        }

        // Writes happen only after every section has passed. They are separate calls, one per
        // section, in the order the sections were added.
        foreach (var (name, value) in saves)
            await _settings.SaveSettingAsync(name, value, ct);
        await _audit.RecordAsync(HttpContext, "automation.assignment", "auto-assign", string.Join(",", changed), ct);
        // Kick runs after the new settings are saved, and is skipped when no assignment service
        // exists.
        _autoAssign?.Kick();
        // Answers with the same shape as GET, built from the settings just written.
        return await GetAssignment(ct);
    }

    // ─── SLA policies ───

    /// <summary>The SLA policies plus the legacy global target.</summary>
    [HttpGet("sla-policies")]
    public async Task<IActionResult> GetSlaPolicies(CancellationToken ct)
    {
        // The configured policies and the legacy single first-response target are both returned,
        // so the editor can show the older setting alongside them.
        var configured = SlaPolicies.Parse(await _settings.LoadSettingAsync("Sla.Policies", ct));
        var legacy = SlaService.ParseTargetMinutes(
            await _settings.LoadSettingAsync("Sla.FirstResponseMinutes", ct));

        return Ok(new
        {
            policies = configured,
            legacyTargetMinutes = legacy,
            tiered = _gate.IsEnabled(PaidFeature.ConversationSlasPro),
            hasOperatingHours = !string.IsNullOrWhiteSpace(
                await _settings.LoadSettingAsync("Widget.OperatingHours", ct)),
        });
    }

    public sealed record SlaPoliciesRequest(List<SlaPolicy> Policies);

    [HttpPut("sla-policies")]
    [RequiresFeature(PaidFeature.ConversationSlasPro)]
    // The PUT replaces the whole list, so the reader has to see every policy
    // that exists or a save would delete policies it was never shown.
    public async Task<IActionResult> SaveSlaPolicies([FromBody] SlaPoliciesRequest request, CancellationToken ct)
    {
        // A body without a policies list is rejected; an empty list passes and is saved, which
        // leaves no policies.
        if (request?.Policies == null)
            return BadRequest(new { error = "policies is required." });

        // Validate hands back its own policy list, and that list, not the request's, is checked
        // and saved below.
        var error = SlaPolicies.Validate(request.Policies, out var policies);
        if (error != null) return BadRequest(new { error });

        // A policy pointing at a department that is not there is a typo, not a
        // wildcard - reject it rather than store a policy no real team matches.
        var knownDepartments = (await _departments.GetAllAsync(ct))
            .Select(d => d.DepartmentId).ToHashSet();
        // Only policies with a department id are checked; one whose DepartmentId is null passes
        // this test. The first unknown department found is the one reported.
        var unknown = policies.FirstOrDefault(p => p.DepartmentId is int id && !knownDepartments.Contains(id));
        if (unknown != null)
            return BadRequest(new { error = $"Policy '{unknown.Name}': department #{unknown.DepartmentId} does not exist." });

        // The whole stored list is replaced by this request's policies.
        await _settings.SaveSettingAsync("Sla.Policies", SlaPolicies.Serialize(policies), ct);
        await _audit.RecordAsync(HttpContext, "automation.sla-policies", "sla", $"policies={policies.Count}", ct);
        return await GetSlaPolicies(ct);
    }
}
