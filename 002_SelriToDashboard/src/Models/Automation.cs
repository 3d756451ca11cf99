/*
 * JSON shapes for automation rules, rule templates and run history, AI classify status, automatic
 * assignment, SLA policies and macros. Rules and macros share RuleActionModel, whose Type, Value
 * and Extra strings carry every action. A rule has both grouped conditions, each group with its
 * own Match, and the flat list the server also sends. Match defaults to all on the rule and on
 * each group when the server leaves it out.
 */
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

public sealed class AutomationRuleInfo
{
    public int RuleId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string EventName { get; set; } = "";
    /// <summary>The flat condition list (all groups together) the server also sends.</summary>
    public List<RuleConditionModel> Conditions { get; set; } = new();
    public string Match { get; set; } = "all";
    public List<RuleConditionGroupModel> Groups { get; set; } = new();
    public List<RuleActionModel> Actions { get; set; } = new();
    public bool Enabled { get; set; }
    public bool OncePerConversation { get; set; }
    /// <summary>
    /// Set from the server's hasAdminActions field, and CanEdit below reads canModify.
    /// </summary>
    [JsonPropertyName("hasAdminActions")] public bool AdminOnly { get; set; }
    [JsonPropertyName("canModify")] public bool CanEdit { get; set; }
}

public sealed class RuleConditionGroupModel
{
    public string Match { get; set; } = "all";
    public List<RuleConditionModel> Conditions { get; set; } = new();
}

public sealed class RuleConditionModel
{
    public string Field { get; set; } = "";
    public string Operator { get; set; } = "";
    public string? Key { get; set; }
    public string? Value { get; set; }
}

public sealed class RuleActionModel
{
    public string Type { get; set; } = "";
    public string? Value { get; set; }
    /// <summary>
    /// For an ai_classify action, this holds the settings JSON that AiClassifyOptions.Parse reads
    /// and AiClassifyOptions.Serialize produces.
    /// </summary>
    public string? Extra { get; set; }
}

/// <summary>A built-in starting point for a new rule (automation/templates).</summary>
public sealed class RuleTemplateInfo
{
    /// <summary>
    /// Templates are keyed by the server's string id, not by an int like RuleId.
    /// </summary>
    [JsonPropertyName("id")] public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string EventName { get; set; } = "";
    public bool OncePerConversation { get; set; }
    /// <summary>
    /// Templates carry only a flat condition list, with no groups or Match.
    /// </summary>
    public List<RuleConditionModel> Conditions { get; set; } = new();
    public List<RuleActionModel> Actions { get; set; } = new();
}

public sealed class RuleRunInfo
{
    public DateTime At { get; set; }
    public string RuleName { get; set; } = "";
    public int SessionId { get; set; }
    public string EventName { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string? Details { get; set; }
}

/// <summary>GET automation/ai-classify: whether AI triage can run, and what it may classify.</summary>
public sealed class AiClassifyStatusInfo
{
    public bool Available { get; set; }
    public string? Reason { get; set; }
    public List<string> Outputs { get; set; } = new();
    public double MinimumConfidence { get; set; }
}

public sealed class AssignmentConfig
{
    public bool Enabled { get; set; }
    public string Method { get; set; } = "";
    public int OfferTimeoutSeconds { get; set; }
    public int GlobalCapacity { get; set; }
    /// <summary>
    /// Reads globalTarget and is null when the server sends none, and Teams below reads
    /// defaultTeams.
    /// </summary>
    [JsonPropertyName("globalTarget")] public int? DefaultTeamId { get; set; }
    [JsonPropertyName("defaultTeams")] public List<AssignmentTeam> Teams { get; set; } = new();
    public List<AssignmentDepartment> Departments { get; set; } = new();
    public List<AssignmentAgent> Agents { get; set; } = new();
}

public sealed class AssignmentTeam
{
    public int TeamId { get; set; }
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    /// <summary>
    /// A count read from agentCount, not a member list like TeamInfo.Members.
    /// </summary>
    [JsonPropertyName("agentCount")] public int Members { get; set; }
}

public sealed class AssignmentDepartment
{
    public int DepartmentId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Null follows the global switch; true/false overrides it for the department.</summary>
    [JsonPropertyName("enabled")] public bool? AutoAssign { get; set; }
    /// <summary>
    /// Null when the server sends no team for the department.
    /// </summary>
    public int? TeamId { get; set; }
}

public sealed class AssignmentAgent
{
    public string AgentId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int ActiveChats { get; set; }
    public int Capacity { get; set; }
    public bool Available { get; set; }
    public string? Reason { get; set; }
}

public sealed class SlaPoliciesInfo
{
    public List<SlaPolicyModel> Policies { get; set; } = new();
    /// <summary>
    /// Reads legacyTargetMinutes, and the property below reads hasOperatingHours.
    /// </summary>
    [JsonPropertyName("legacyTargetMinutes")] public int? LegacyFirstResponseMinutes { get; set; }
    [JsonPropertyName("hasOperatingHours")] public bool OperatingHoursConfigured { get; set; }
}

public sealed class SlaPolicyModel
{
    public string Name { get; set; } = "";
    public int? DepartmentId { get; set; }
    public string? Priority { get; set; }
    /// <summary>
    /// There is one target for each SLA kind that AutomationText.SlaKind labels (first_response,
    /// next_response, resolution), and each is null when the server sends none.
    /// </summary>
    public int? FirstResponseMinutes { get; set; }
    public int? NextResponseMinutes { get; set; }
    public int? ResolutionMinutes { get; set; }
    /// <summary>
    /// Starts true, so it stays true when the server leaves the field out or when a policy is
    /// created in code.
    /// </summary>
    public bool BusinessHoursOnly { get; set; } = true;
}

public sealed class MacroInfo
{
    public int MacroId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts as personal when the server sends no visibility.
    /// </summary>
    public string Visibility { get; set; } = "personal";
    /// <summary>
    /// AutomationText.MacroActionKeys lists the action types a macro may run.
    /// </summary>
    public List<RuleActionModel> Actions { get; set; } = new();
    public bool CanEdit { get; set; }
}

public sealed class MacroRunResult
{
}
