using SelriTo.Core.AI;
using SelriTo.Core.Automation;

namespace SelriTo.Dashboard;

/// <summary>Raised when mentions were read, so the navigation's unread count reloads.</summary>
public static class MentionsBadge
{
    public static event Action? Changed;

    public static void Refresh() => Changed?.Invoke();
}

/// <summary>The agent's reply signature.</summary>
public static class Signatures
{
    /// <summary>The text with the signature below it, after one blank line.</summary>
    public static string Append(string text, string signature) =>
        text.TrimEnd() + "\n\n" + signature.Replace("\r\n", "\n").Trim();
}

/// <summary>The settings of an "ai_classify" rule action, read from its Extra JSON (AiTriage's format).</summary>
public static class AiClassifyOptions
{
    public static AiTriageSettings Parse(string? extra) => AiTriage.ParseSettings(null, extra);

    /// <summary>The Extra JSON for the settings.</summary>
    public static string Serialize(AiTriageSettings settings) => AiTriage.SerializeSettings(settings);
}

/// <summary>Labels for the automation vocabulary (events, condition fields, operators, actions, SLA kinds).</summary>
public static class AutomationText
{
    public sealed record FieldText(string Name, string Label, string[] Operators);

    private static readonly Dictionary<string, string> EventLabels = new()
    {
        ["conversation_created"] = "A conversation starts",
        ["message_created"] = "A message arrives",
        ["conversation_status_changed"] = "The status changes",
        ["conversation_resolved"] = "A conversation is resolved",
    };

    private static readonly Dictionary<string, string> FieldLabels = new()
    {
        ["status"] = "Status",
        ["priority"] = "Priority",
        ["department"] = "Department",
        ["label"] = "Label",
        ["business_hours"] = "Business hours",
        ["email"] = "Visitor email",
        ["email_domain"] = "Email domain",
        ["browser_language"] = "Browser language",
        ["page_url"] = "Page address",
        ["company"] = "Company",
        ["contact_attribute"] = "Contact attribute",
        ["company_attribute"] = "Company attribute",
        ["message"] = "Message text",
    };

    private static readonly Dictionary<string, string> OperatorLabels = new()
    {
        ["is"] = "is",
        ["is_not"] = "is not",
        ["contains"] = "contains",
        ["not_contains"] = "does not contain",
        ["starts_with"] = "starts with",
        ["is_set"] = "is set",
        ["is_not_set"] = "is not set",
    };

    private static readonly Dictionary<string, string> ActionLabels = new()
    {
        ["assign_agent"] = "Assign to agent",
        ["unassign"] = "Unassign",
        ["assign_department"] = "Move to department",
        ["add_label"] = "Add label",
        ["remove_label"] = "Remove label",
        ["set_priority"] = "Set priority",
        ["set_status"] = "Set status",
        ["send_message"] = "Send a message",
        ["send_canned_response"] = "Send a canned response",
        ["add_note"] = "Add a private note",
        ["send_webhook"] = "Send a webhook (admin)",
        ["send_email"] = "Send an email (admin)",
        ["mute_conversation"] = "Mute the conversation",
        ["unmute_conversation"] = "Unmute the conversation",
        ["ai_classify"] = "Classify with AI",
    };

    /// <summary>The rule events, in the server's order.</summary>
    public static readonly IReadOnlyList<(string Name, string Label)> Events =
        AutomationRules.Events.Select(e => (e, EventLabel(e))).ToList();

    /// <summary>The condition fields and the operators each accepts (from the server's rule vocabulary).</summary>
    public static readonly IReadOnlyList<FieldText> Conditions =
        FieldLabels.Select(f => new FieldText(f.Key, f.Value,
            AutomationRules.ConditionOperators.Where(o => o.Value.Contains(f.Key)).Select(o => o.Key).ToArray())).ToList();

    /// <summary>Every rule action with its label.</summary>
    public static readonly IReadOnlyList<(string Name, string Label)> Actions =
        AutomationRules.RuleActions.Select(a => (a, ActionLabel(a))).ToList();

    /// <summary>The actions a macro may run.</summary>
    public static readonly IReadOnlyCollection<string> MacroActionKeys = AutomationRules.MacroActions.ToList();

    public static string EventLabel(string name) => EventLabels.GetValueOrDefault(name, name);

    public static string ConditionLabel(string field) => FieldLabels.GetValueOrDefault(field, field);

    public static string Operator(string op) => OperatorLabels.GetValueOrDefault(op, op);

    public static string ActionLabel(string type) => ActionLabels.GetValueOrDefault(type, type);

    /// <summary>"first_response" as "First response".</summary>
    public static string SlaKind(string kind) => kind switch
    {
        "first_response" => "First response",
        "next_response" => "Next response",
        "resolution" => "Resolution",
        _ => kind,
    };
}

/// <summary>Label and tag helpers shared by the label chips of several screens.</summary>
public static class LabelChip
{
    /// <summary>Black or white, whichever reads better on the background colour (#rgb or #rrggbb).</summary>
    public static string TextColor(string? background)
    {
        var hex = (background ?? "").TrimStart('#');
        if (hex.Length == 3) hex = string.Concat(hex.Select(c => $"{c}{c}"));
        if (hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var rgb)) return "#1e293b";
        var luminance = (0.299 * (rgb >> 16 & 0xff) + 0.587 * (rgb >> 8 & 0xff) + 0.114 * (rgb & 0xff)) / 255;
        return luminance > 0.6 ? "#1e293b" : "#ffffff";
    }

    /// <summary>A conversation's stored tags as a list (',', ';' or '|' separated, blanks dropped).</summary>
    public static List<string> SplitTags(string? tags) =>
        (tags ?? "").Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
