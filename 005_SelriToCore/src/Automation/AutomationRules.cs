/*
 * Defines the shapes of automation rules and macros (conditions grouped into sets, actions, the
 * facts of a conversation, shared limits) and the static logic around them. Input from callers
 * goes through ValidateConditionSet or ValidateConditions and ValidateActions, which return an
 * error message or null and hand back cleaned, normalised copies through out parameters. Those
 * copies are stored with Serialize and read back with ParseConditionSet and ParseActions, which
 * accept an older flat condition array and drop null entries. Matches then tests a stored set
 * against a RuleFacts snapshot, and Render fills placeholders in rule texts. Matching compares
 * against exact lower-case field and operator names, so it relies on conditions having passed
 * validation first.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SelriTo.Core.Conversations;

namespace SelriTo.Core.Automation;

/// <summary>One test on a conversation fact, e.g. <c>priority is_not urgent</c>. Key names the attribute for the attribute fields.</summary>
public sealed class RuleCondition
{
    /// <summary>
    /// Lower-case after validation; Matches switches on exact strings, so an unvalidated "Status"
    /// would fall to the default case and never match.
    /// </summary>
    public string Field { get; set; } = "";
    public string Operator { get; set; } = "";
    /// <summary>
    /// Kept only for contact_attribute and company_attribute conditions; validation clears it for
    /// every other field.
    /// </summary>
    public string? Key { get; set; }
    /// <summary>
    /// Null after validation for is_set and is_not_set, which need no value.
    /// </summary>
    public string? Value { get; set; }
}

/// <summary>Conditions joined by "all" (and) or "any" (or).</summary>
public sealed class RuleConditionGroup
{
    /// <summary>
    /// Matches treats any value other than "any" as "all".
    /// </summary>
    public string Match { get; set; } = "all";
    public List<RuleCondition> Conditions { get; set; } = new();
}

/// <summary>A rule's conditions: groups joined by <see cref="Match"/>. No groups matches every event.</summary>
public sealed class RuleConditionSet
{
    /// <summary>
    /// As for groups, only "any" switches to or-logic; anything else is read as "all".
    /// </summary>
    public string Match { get; set; } = "all";
    public List<RuleConditionGroup> Groups { get; set; } = new();

    /// <summary>Every condition of every group, in order.</summary>
    [JsonIgnore] public IEnumerable<RuleCondition> AllConditions => Groups.SelectMany(g => g.Conditions);

    /// <summary>A flat list as one "all" group (none when the list is empty).</summary>
    public static RuleConditionSet AllOf(IEnumerable<RuleCondition> conditions)
    {
        // Materialised once so the empty check and the stored group see the same items.
        var list = conditions.ToList();
        return new RuleConditionSet
        {
            Groups = list.Count == 0 ? new() : new() { new RuleConditionGroup { Conditions = list } },
        };
    }
}

/// <summary>One step a rule or macro carries out; Value and Extra mean what the type says.</summary>
public sealed class RuleAction
{
    public string Type { get; set; } = "";
    public string? Value { get; set; }
    /// <summary>
    /// After validation: snooze minutes for set_status when the status is snoozed, the message text
    /// for send_email; unassign and the mute actions clear it.
    /// </summary>
    public string? Extra { get; set; }
}

/// <summary>Where actions may run: a rule (everything) or a person's macro (no outside side effects).</summary>
public enum ActionScope { Rule, Safe }

/// <summary>The conversation's state as the conditions see it.</summary>
public sealed class RuleFacts
{
    public string? Status { get; init; }
    public string? Priority { get; init; }
    /// <summary>
    /// Matched ignoring case.
    /// </summary>
    public IReadOnlyList<string> Labels { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Zero or less is read as "0", the value a "no department" condition uses.
    /// </summary>
    public int DepartmentId { get; init; }
    public string? MessageText { get; init; }
    public IReadOnlyDictionary<string, string> ContactAttributes { get; init; } = new Dictionary<string, string>();
    public string? CompanyName { get; init; }
    public IReadOnlyDictionary<string, string> CompanyAttributes { get; init; } = new Dictionary<string, string>();
    public string? Email { get; init; }
    /// <summary>
    /// Underscores are turned into hyphens before comparison, so "en_US" is handled as "en-US".
    /// </summary>
    public string? Culture { get; init; }
    public string? PageUrl { get; init; }
    public bool WithinBusinessHours { get; init; }
}

/// <summary>Limits shared by rules and macros.</summary>
public static class AutomationLimits
{
    public const int NameMax = 100;
    public const int MacroNameMax = 100;
    /// <summary>
    /// Counted across all groups of a set together, not per group.
    /// </summary>
    public const int MaxConditions = 20;
    public const int MaxGroups = 10;
    public const int MaxActions = 20;
    /// <summary>
    /// ValueMax bounds condition values; TextMax bounds send_message and add_note text.
    /// </summary>
    public const int ValueMax = 400;
    public const int TextMax = 4000;
}

/// <summary>
/// The rule vocabulary (events, fields, operators, actions), its validation, storage form and
/// condition matching. Pure: no I/O.
/// </summary>
public static class AutomationRules
{
    /// <summary>
    /// CamelCase names on write, case-insensitive names on read, and null properties omitted, so a
    /// condition without Key or Value stores no such property.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// NormalizeEvent accepts only these names.
    /// </summary>
    public static readonly IReadOnlyList<string> Events =
        ["conversation_created", "message_created", "conversation_status_changed", "conversation_resolved"];

    /// <summary>Each operator and the fields that accept it.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> ConditionOperators = new Dictionary<string, string[]>
    {
        ["is"] = ["status", "priority", "department", "label", "business_hours", "email", "email_domain", "browser_language", "page_url", "company", "contact_attribute", "company_attribute"],
        ["is_not"] = ["status", "priority", "department", "label", "email", "email_domain", "browser_language", "page_url", "company", "contact_attribute", "company_attribute"],
        ["contains"] = ["message", "email", "page_url", "company", "contact_attribute", "company_attribute"],
        ["not_contains"] = ["message", "email", "page_url", "company", "contact_attribute", "company_attribute"],
        ["starts_with"] = ["message", "page_url", "browser_language"],
        ["is_set"] = ["email", "company", "contact_attribute", "company_attribute"],
        ["is_not_set"] = ["email", "company", "contact_attribute", "company_attribute"],
    };

    public static readonly IReadOnlyList<string> RuleActions =
    [
        "assign_agent", "unassign", "assign_department", "add_label", "remove_label", "set_priority", "set_status",
        "send_message", "send_canned_response", "add_note", "send_webhook", "send_email",
        "mute_conversation", "unmute_conversation", "ai_classify",
    ];

    /// <summary>What a person's macro may do: no webhooks, e-mail or AI runs.</summary>
    public static readonly IReadOnlyList<string> MacroActions =
        RuleActions.Where(a => a is not ("send_webhook" or "send_email" or "ai_classify")).ToList();

    /// <summary>Actions that reach outside the help desk: only an administrator configures them.</summary>
    public static bool IsAdminOnly(string? type) => type is "send_webhook" or "send_email";

    /// <summary>
    /// Union of every field some operator accepts; lets validation tell an unknown field apart from
    /// a known field used with the wrong operator.
    /// </summary>
    private static readonly HashSet<string> Fields = ConditionOperators.Values.SelectMany(f => f).ToHashSet();

    public static string? NormalizeName(string? name)
    {
        // Trimmed; empty, blank or longer than NameMax gives null, which callers treat as invalid.
        var n = name?.Trim();
        return string.IsNullOrEmpty(n) || n.Length > AutomationLimits.NameMax ? null : n;
    }

    public static string? NormalizeEvent(string? eventName)
    {
        // Trimmed and lower-cased, so " Message_Created " becomes "message_created"; unknown names
        // give null.
        var e = eventName?.Trim().ToLowerInvariant();
        return e != null && Events.Contains(e) ? e : null;
    }

    // ─── validation ───

    /// <summary>Checks a flat condition list; null when valid. A null list is no conditions.</summary>
    public static string? ValidateConditions(List<RuleCondition>? input, out List<RuleCondition> conditions)
    {
        // Assigned first so the out value is set on every return; on an error it holds only the
        // conditions checked before the failing one.
        conditions = new();
        if (input == null) return null;
        // The count is checked before any single condition is validated.
        if (input.Count > AutomationLimits.MaxConditions) return $"At most {AutomationLimits.MaxConditions} conditions.";
        foreach (var c in input)
        {
            if (c == null) return "Conditions must be objects.";
            var error = ValidateCondition(c, out var clean);
            if (error != null) return error;
            conditions.Add(clean);
        }
        return null;
    }

    /// <summary>Checks grouped conditions; empty groups are dropped. Null when valid.</summary>
    public static string? ValidateConditionSet(string? match, List<RuleConditionGroup>? groups, out RuleConditionSet set)
    {
        set = new RuleConditionSet();
        // A missing or blank match defaults to "all".
        var outer = NormalizeMatch(match);
        if (outer == null) return "match must be all or any.";
        set.Match = outer;
        // No groups means the set matches every event.
        if (groups == null) return null;
        if (groups.Count > AutomationLimits.MaxGroups) return $"At most {AutomationLimits.MaxGroups} condition groups.";
        var total = 0;
        foreach (var g in groups)
        {
            if (g == null) return "Condition groups must be objects.";
            var inner = NormalizeMatch(g.Match);
            if (inner == null) return "A group's match must be all or any.";
            var error = ValidateConditions(g.Conditions, out var conditions);
            if (error != null) return error;
            // The running total spans groups: groups of 12 and 9 conditions give 21 and fail,
            // though each alone is within 20.
            total += conditions.Count;
            if (total > AutomationLimits.MaxConditions) return $"At most {AutomationLimits.MaxConditions} conditions.";
            // A group left with no conditions, including one whose list was null, is dropped
            // rather than stored.
            if (conditions.Count > 0) set.Groups.Add(new RuleConditionGroup { Match = inner, Conditions = conditions });
        }
        return null;
    }

    private static string? NormalizeMatch(string? match)
    {
        // Blank defaults to "all"; any other word than all or any is rejected by returning null.
        var m = string.IsNullOrWhiteSpace(match) ? "all" : match.Trim().ToLowerInvariant();
        return m is "all" or "any" ? m : null;
    }

    private static string? ValidateCondition(RuleCondition c, out RuleCondition clean)
    {
        // Works on a fresh copy so the input object is left untouched; the error messages below
        // quote the raw input.
        clean = new RuleCondition
        {
            Field = (c.Field ?? "").Trim().ToLowerInvariant(),
            Operator = (c.Operator ?? "").Trim().ToLowerInvariant(),
            Key = string.IsNullOrWhiteSpace(c.Key) ? null : c.Key.Trim(),
            Value = c.Value?.Trim(),
        };
        if (!Fields.Contains(clean.Field)) return $"Unknown condition field '{c.Field}'.";
        if (!ConditionOperators.TryGetValue(clean.Operator, out var fields) || !fields.Contains(clean.Field))
            return $"The operator '{c.Operator}' does not apply to {clean.Field}.";
        // Attribute fields need a key of 1 to 50 characters after trimming.
        if (clean.Field is "contact_attribute" or "company_attribute")
        {
            if (clean.Key == null || clean.Key.Length > 50) return "An attribute condition needs an attribute key of 1-50 characters.";
        }
        else clean.Key = null;

        // Presence tests carry no value, so whatever was sent is discarded.
        if (clean.Operator is "is_set" or "is_not_set") { clean.Value = null; return null; }
        // A value that trims to empty is rejected for every other operator.
        if (string.IsNullOrEmpty(clean.Value)) return $"The {clean.Field} condition needs a value.";
        if (clean.Value.Length > AutomationLimits.ValueMax) return $"Condition values are at most {AutomationLimits.ValueMax} characters.";
        switch (clean.Field)
        {
            case "status":
                // Replaced by ConversationState's normal form; a null result means the status is
                // not recognised.
                clean.Value = ConversationState.NormalizeStatus(clean.Value);
                if (clean.Value == null) return $"status must be one of {string.Join(", ", ConversationState.Statuses)}.";
                break;
            case "priority":
                var p = clean.Value.ToLowerInvariant();
                // "none" is kept as its own value because Matches reads an empty priority as
                // "none", so "priority is none" finds unprioritised conversations.
                clean.Value = p == "none" ? "none" : ConversationState.NormalizePriority(p);
                if (clean.Value == null) return $"priority must be none or one of {string.Join(", ", ConversationState.Priorities)}.";
                break;
            case "department":
                // Stored in canonical form, so "007" becomes "7"; 0 is allowed and matches
                // conversations without a department.
                if (!int.TryParse(clean.Value, out var d) || d < 0) return "department must be a department id (0 for none).";
                clean.Value = d.ToString();
                break;
            case "business_hours":
                // Lower-cased so Matches can compare against "in" exactly.
                clean.Value = clean.Value.ToLowerInvariant();
                if (clean.Value is not ("in" or "out")) return "business_hours must be in or out.";
                break;
        }
        return null;
    }

    /// <summary>Checks and normalises actions for a scope; null when valid.</summary>
    public static string? ValidateActions(List<RuleAction>? input, ActionScope scope, out List<RuleAction> actions)
    {
        actions = new();
        // Unlike conditions, an empty or null action list is an error.
        if (input == null || input.Count == 0) return "Add at least one action.";
        if (input.Count > AutomationLimits.MaxActions) return $"At most {AutomationLimits.MaxActions} actions.";
        // Scope picks the allowed list; a rule-only type in a macro gets "not allowed here" rather
        // than "unknown".
        var allowed = scope == ActionScope.Rule ? RuleActions : MacroActions;
        foreach (var a in input)
        {
            if (a == null) return "Actions must be objects.";
            var type = (a.Type ?? "").Trim().ToLowerInvariant();
            if (!allowed.Contains(type))
                return RuleActions.Contains(type) ? $"The action '{type}' is not allowed here." : $"Unknown action '{a.Type}'.";
            // Blank strings become null so the per-type checks only test for null.
            var value = string.IsNullOrWhiteSpace(a.Value) ? null : a.Value.Trim();
            var extra = string.IsNullOrWhiteSpace(a.Extra) ? null : a.Extra.Trim();
            string? error = null;
            switch (type)
            {
                // These actions take no parameters, so any sent are cleared.
                case "unassign": case "mute_conversation": case "unmute_conversation":
                    value = null; extra = null;
                    break;
                case "assign_agent":
                    // A login is required and limited to 50 characters.
                    if (value == null || value.Length > 50) error = "Assign to agent needs an agent login.";
                    break;
                case "assign_department":
                case "send_canned_response":
                    // int.TryParse fails on a null value, so a missing id gets the same error as a
                    // non-numeric one.
                    if (!int.TryParse(value, out var id) || id <= 0) error = $"{type} needs an id.";
                    break;
                case "add_label": case "remove_label":
                    if (value == null || value.Length > 40) error = "Choose a label.";
                    break;
                case "set_priority":
                    value = value == null ? null : ConversationState.NormalizePriority(value);
                    if (value == null) error = $"Priority must be one of {string.Join(", ", ConversationState.Priorities)}.";
                    break;
                case "set_status":
                    value = value == null ? null : ConversationState.NormalizeStatus(value);
                    // Extra is kept only when snoozing; it may be absent, else it must be 1 to
                    // 43200 minutes, which is 30 days.
                    if (value == null) error = $"Status must be one of {string.Join(", ", ConversationState.Statuses)}.";
                    else if (value != "snoozed") extra = null;
                    else if (extra != null && (!int.TryParse(extra, out var mins) || mins < 1 || mins > 43200))
                        error = "Snooze minutes must be 1 to 43200.";
                    break;
                case "send_message": case "add_note":
                    if (value == null || value.Length > AutomationLimits.TextMax)
                        error = $"The text must be 1-{AutomationLimits.TextMax} characters.";
                    break;
                case "send_webhook":
                    // An absolute http or https URL of at most 2048 characters.
                    if (value == null || value.Length > 2048 ||
                        !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                        error = "The webhook needs an http(s) URL.";
                    break;
                case "send_email":
                    if (value == null || value.Length > 254 || !Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                        error = "The e-mail action needs one valid address.";
                    else if (extra?.Length > 1000) error = "The e-mail text is at most 1000 characters.";
                    break;
                case "ai_classify":
                    // Defaults to "apply" when no mode is given.
                    value = (value ?? "apply").ToLowerInvariant();
                    if (value is not ("apply" or "suggest")) error = "AI triage mode must be apply or suggest.";
                    break;
            }
            if (error != null) return error;
            // The stored action carries the normalised type, value and extra.
            actions.Add(new RuleAction { Type = type, Value = value, Extra = extra });
        }
        return null;
    }

    // ─── storage ───

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Json);

    /// <summary>Stored actions; unreadable JSON gives no actions.</summary>
    public static List<RuleAction> ParseActions(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        // Null entries in the array, as in "[null]", are removed so callers can read each action's
        // fields.
        try { return (JsonSerializer.Deserialize<List<RuleAction>>(json, Json) ?? new()).Where(a => a != null).ToList(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>Stored conditions: a set object, or an older flat array of conditions.</summary>
    public static RuleConditionSet ParseConditionSet(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Older stored form: a flat array becomes one "all" group, keeping its old meaning.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                return RuleConditionSet.AllOf((doc.RootElement.Deserialize<List<RuleCondition>>(Json) ?? new()).Where(c => c != null));
            var set = doc.RootElement.Deserialize<RuleConditionSet>(Json) ?? new();
            // Null groups and null condition lists are replaced or removed so Matches can read
            // Conditions.Count without null checks.
            set.Groups = (set.Groups ?? new()).Where(g => g != null).ToList();
            foreach (var g in set.Groups) g.Conditions = (g.Conditions ?? new()).Where(c => c != null).ToList();
            return set;
        }
        catch (JsonException) { return new(); }
    }

    // ─── matching ───

    /// <summary>True when the set holds for the facts. Empty groups are ignored; no groups always matches.</summary>
    public static bool Matches(RuleConditionSet set, RuleFacts facts)
    {
        // Groups with no conditions are ignored rather than counted as true or false.
        var groups = set.Groups.Where(g => g.Conditions.Count > 0).ToList();
        if (groups.Count == 0) return true;
        bool GroupMatches(RuleConditionGroup g) => g.Match == "any"
            ? g.Conditions.Any(c => Matches(c, facts))
            : g.Conditions.All(c => Matches(c, facts));
        // With "any" one matching group suffices; otherwise every non-empty group must match.
        return set.Match == "any" ? groups.Any(GroupMatches) : groups.All(GroupMatches);
    }

    /// <summary>One condition against the facts; an unknown field or operator never matches.</summary>
    public static bool Matches(RuleCondition c, RuleFacts f)
    {
        // A missing value compares as the empty string.
        var value = c.Value ?? "";
        switch (c.Field)
        {
            case "status": return Compare(c.Operator, f.Status, value);
            // An unset priority is compared as "none", matching the value validation keeps.
            case "priority": return Compare(c.Operator, string.IsNullOrEmpty(f.Priority) ? "none" : f.Priority, value);
            // DepartmentId 0 or negative becomes "0", the id validation allows for no department.
            case "department": return Compare(c.Operator, f.DepartmentId > 0 ? f.DepartmentId.ToString() : "0", value);
            case "label":
                // Only is and is_not apply to labels; any other operator gives false.
                var has = f.Labels.Contains(value, StringComparer.OrdinalIgnoreCase);
                return c.Operator == "is" ? has : c.Operator == "is_not" && !has;
            // Only "is" applies: "is in" holds inside business hours and "is out" outside them.
            case "business_hours": return c.Operator == "is" && (value == "in") == f.WithinBusinessHours;
            case "message":
                if (c.Operator == "starts_with") return Compare(c.Operator, f.MessageText, value);
                // The value is a comma list and any one word found anywhere in the message counts:
                // "refund, cancel" matches "Please CANCEL". not_contains holds only when no word
                // is found; an empty list finds nothing, so not_contains is then true.
                var words = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var any = words.Any(w => (f.MessageText ?? "").Contains(w, StringComparison.OrdinalIgnoreCase));
                return c.Operator == "contains" ? any : c.Operator == "not_contains" && !any;
            case "email": return Compare(c.Operator, f.Email, value);
            case "email_domain":
                // The domain is taken after the last @, and a leading @ on the value is stripped
                // so "@domain" and "domain" compare alike.
                var at = f.Email?.LastIndexOf('@') ?? -1;
                return Compare(c.Operator, at >= 0 ? f.Email![(at + 1)..] : null, value.TrimStart('@'));
            case "browser_language":
                var lang = f.Culture?.Replace('_', '-');
                if (c.Operator == "starts_with") return Compare(c.Operator, lang, value);
                // "is en" matches "en" and "en-GB" but not "eng"; starts_with above is a plain
                // prefix, so "en" there also matches "eng".
                var same = lang != null && (lang.Equals(value, StringComparison.OrdinalIgnoreCase)
                    || lang.StartsWith(value + "-", StringComparison.OrdinalIgnoreCase));
                return c.Operator == "is" ? same : c.Operator == "is_not" && !same;
            case "page_url": return Compare(c.Operator, f.PageUrl, value);
            case "company": return Compare(c.Operator, f.CompanyName, value);
            case "contact_attribute": return Compare(c.Operator, Lookup(f.ContactAttributes, c.Key), value);
            case "company_attribute": return Compare(c.Operator, Lookup(f.CompanyAttributes, c.Key), value);
            default: return false;
        }
    }

    /// <summary>
    /// Exact key first, then a case-insensitive scan; no match yields the default pair whose Value
    /// is null, which Compare treats as not set.
    /// </summary>
    private static string? Lookup(IReadOnlyDictionary<string, string> map, string? key)
    {
        if (key == null) return null;
        if (map.TryGetValue(key, out var v)) return v;
        return map.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>Text comparison ignoring case; a missing fact is never equal to, containing or starting with anything.</summary>
    private static bool Compare(string op, string? fact, string value)
    {
        // A whitespace-only fact counts as missing, so is_not and not_contains are true for it
        // while is, contains and starts_with are false.
        var present = !string.IsNullOrWhiteSpace(fact);
        return op switch
        {
            "is" => present && string.Equals(fact!.Trim(), value, StringComparison.OrdinalIgnoreCase),
            "is_not" => !present || !string.Equals(fact!.Trim(), value, StringComparison.OrdinalIgnoreCase),
            "contains" => present && fact!.Contains(value, StringComparison.OrdinalIgnoreCase),
            "not_contains" => !present || !fact!.Contains(value, StringComparison.OrdinalIgnoreCase),
            "starts_with" => present && fact!.TrimStart().StartsWith(value, StringComparison.OrdinalIgnoreCase),
            "is_set" => present,
            "is_not_set" => !present,
            _ => false,
        };
    }

    // ─── message placeholders ───

    private static readonly Regex Placeholder = new(@"(?<!\{)\{(name|email|conversation_id|session_id)\}(?!\})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Fills the single-brace placeholders of a rule text: {name} (the visitor's name, or "there"), {email}
    /// and {conversation_id}. Double-brace template variables are left for the template renderer.
    /// </summary>
    public static string Render(string? text, string? name, string? email, int sessionId) =>
        Placeholder.Replace(text ?? "", m => m.Groups[1].Value.ToLowerInvariant() switch
        {
            "name" => string.IsNullOrWhiteSpace(name) ? "there" : name.Trim(),
            "email" => email?.Trim() ?? "",
            _ => sessionId.ToString(),
        });
}
