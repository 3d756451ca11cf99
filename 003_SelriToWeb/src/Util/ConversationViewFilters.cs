using System.Text.Json;
using System.Text.RegularExpressions;
using SelriTo.Core.Conversations;

namespace SelriTo.Web.Util;

/// Parsing and conversion for a saved view's filter payload.
///
/// A saved view is a named selection of filters over the same conversation list Reports uses, so a manager can keep
/// answering "which views are neglected?" for a customised queue ("high-priority billing, ignore the outside-hours ones").
/// The stored form is a small JSON object:
///
///     { "status": "open", "priority": "high", "assignee": "unassigned", "label": "billing", "inbox": "web", "sort": "oldest" }
///
/// Pure so it can be unit-tested without a database.
public static partial class ConversationViewFilters
{
    /// How far back a view looks. Generous on purpose: "my open work" should mean all of it, not last week's.
    public static readonly TimeSpan Window = TimeSpan.FromDays(365);

    public const int MaxNameLength = 60;
    public const int MaxPersonalViews = 30;
    public const int MaxSharedViews = 30;

    /// Every key a filter object may carry. Anything else is rejected rather than silently stored, so a typo cannot
    /// leave a view that looks filtered but is not.
    public static readonly IReadOnlyList<string> Keys = new[]
    {
        "status", "priority", "assignee", "label", "inbox", "sort", "away", "team"
    };

    /// A login: letters, digits and the usual login-name punctuation, nothing else.
    [GeneratedRegex(@"^[A-Za-z0-9_.@\-]{1,50}$")]
    private static partial Regex LoginPattern();

    /// Parses a raw filter object (a JsonElement) into structured filters.
    ///
    /// Returns false with a human `error` when something is wrong: a name that is not in the vocabulary, an invalid sort,
    /// or a filter object that is not an object at all. An empty or null object is valid and matches everything.
    public static bool TryParse(JsonElement? element, out ViewFilters filters, out string error)
    {
        filters = new ViewFilters();
        error = null;
        // A missing or JSON-null payload is not an error: the default ViewFilters has no filter
        // set and so matches everything.
        if (element is null || element.Value.ValueKind == JsonValueKind.Null) return true;
        var root = element.Value;
        if (root.ValueKind != JsonValueKind.Object)
        {
            error = "filters must be an object.";
            return false;
        }

        string      status     = null;
        string      priority   = null;
        string      assignee   = null;
        string      label      = null;
        string      inbox      = null;
        string      sort       = null;
        string      team       = null;
        bool        away       = false;

        foreach (var property in root.EnumerateObject())
        {
            // Keys are matched case-insensitively, so "Status" and "status" both pass; a repeated
            // key simply overwrites the earlier value.
            var key = property.Name.ToLowerInvariant();
            if (!Keys.Contains(key))
            {
                // The echoed name is clipped to 40 characters so an oversized key cannot bloat the
                // error message.
                error = $"Unknown filter \"{Clamp(property.Name, 40)}\"; allowed: {string.Join(", ", Keys)}.";
                return false;
            }

            // away is true/false, everything else is a string.
            if (key == "away")
            {
                if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    error = "away must be true or false.";
                    return false;
                }
                away = property.Value.GetBoolean();
                continue;
            }

            // A JSON null on any string key means "no filter", the same as leaving the key out.
            if (property.Value.ValueKind == JsonValueKind.Null) continue;
            if (property.Value.ValueKind != JsonValueKind.String)
            {
                error = key == "team"
                    ? "team must be a team id or none, as a string."
                    : $"{key} must be a string.";
                return false;
            }

            var raw = property.Value.GetString().Trim();
            // Blank values and "all" in any casing are treated as "no filter"; they never reach
            // the switch, so they are never validated or stored.
            if (raw.Length == 0 || raw.Equals("all", StringComparison.OrdinalIgnoreCase)) continue;

            switch (key)
            {
                case "status":
                    status = ConversationState.NormalizeStatus(raw);
                    if (status is null) { error = $"status must be one of: all, {string.Join(", ", ConversationState.Statuses)}."; return false; }
                    break;
                case "priority":
                    priority = ConversationState.NormalizePriority(raw);
                    if (priority is null) { error = $"priority must be one of: {string.Join(", ", ConversationState.Priorities)}."; return false; }
                    break;
                case "assignee":
                    var lower = raw.ToLowerInvariant();
                    // "me"/"mine" and "unassigned"/"none" collapse to one canonical spelling each.
                    // Any other value keeps its original casing and must look like a login.
                    assignee  = lower is "me" or "mine" ? "me" : lower is "unassigned" or "none" ? "unassigned" : raw;
                    if (assignee != "me" && assignee != "unassigned" && !LoginPattern().IsMatch(assignee))
                    { error = "assignee must be me, unassigned or an agent's login."; return false; }
                    break;
                case "label":
                    // Control characters are rejected even though the message only mentions
                    // length.
                    if (raw.Length > 50 || raw.Any(char.IsControl)) { error = "label must be at most 50 characters."; return false; }
                    label = raw;
                    break;
                case "inbox":
                    var inboxLower = raw.ToLowerInvariant();
                    // Besides the two named inboxes, only a positive integer passes; "0", "-3" and
                    // "abc" are all rejected. The lower-cased form is what gets stored.
                    if (inboxLower is not ("web" or "channels") && (!int.TryParse(inboxLower, out var id) || id <= 0))
                    { error = "inbox must be web, channels or an inbox id."; return false; }
                    inbox = inboxLower;
                    break;
                case "team":
                    // "none" is the meaningful value (conversations with no team), so it is kept rather than dropped
                    // with the other "no filter" spellings. Anything else must be a team id.
                    var teamLower = raw.ToLowerInvariant();
                    if (teamLower != "none" && (!int.TryParse(teamLower, out var teamId) || teamId <= 0))
                    { error = "team must be a team id or none."; return false; }
                    team = teamLower;
                    break;
                case "sort":
                    // Sort is lower-cased before the lookup, so "Oldest" is accepted and stored as
                    // "oldest".
                    sort = raw.ToLowerInvariant();
                    if (!ConversationQuery.Sorts.Contains(sort)) { error = $"sort must be one of: {string.Join(", ", ConversationQuery.Sorts)}."; return false; }
                    break;
            }
        }

        // The fields are assigned only after every key has validated, so a failed parse always
        // leaves the empty default in `filters`.
        filters = new ViewFilters
        {
            Status = status, Priority = priority, Assignee = assignee, Label = label,
            Inbox = inbox, Sort = sort, Away = away, Team = team
        };
        return true;
    }

    /// Serializes filters to the stored/query form. Only set filters are written, so a view holds just what it filters on.
    public static string Serialize(ViewFilters f)
    {
        var d = new Dictionary<string, object>();
        if (f.Status is not null)   d["status"]   = f.Status;
        if (f.Priority is not null) d["priority"] = f.Priority;
        if (f.Assignee is not null) d["assignee"] = f.Assignee;
        if (f.Label is not null)    d["label"]    = f.Label;
        if (f.Inbox is not null)    d["inbox"]    = f.Inbox;
        if (f.Sort is not null)     d["sort"]     = f.Sort;
        // Away is written only when true; false is the default, so leaving it out reads back the
        // same.
        if (f.Away)                 d["away"]     = true;
        if (f.Team is not null)     d["team"]     = f.Team;
        return JsonSerializer.Serialize(d);
    }

    /// Reads stored filter JSON back into structured filters. A stored value that no longer parses yields an empty view
    /// filter (match everything) rather than a broken page, because the vocabulary can only be stricter in the future.
    public static ViewFilters Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new ViewFilters();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Stored JSON goes back through the same validation as fresh input, so a value that
            // fails today reads as an empty filter.
            return TryParse(doc.RootElement, out var filters, out _) ? filters : new ViewFilters();
        }
        catch (JsonException)
        {
            return new ViewFilters();
        }
    }

    /// Turns validated filters into the query Reports and the saved-view page run.
    ///
    /// `participating` is the right to see a room you are in, and it is different from `assignee`: an agent who pins
    /// "the ones I own" should see the rooms they own, while "participating" means any room they have been in.
    /// It is passed separately so a view can hold both without one overriding the other.
    public static ConversationQuery ToQuery(
        ViewFilters f, string me, bool canSeeAll, DateTime nowUtc, string participating = null) => new()
    {
        Start              = nowUtc - Window,
        End                = nowUtc,
        ParticipantScope   = canSeeAll ? null : me,
        ScopeIncludesMentions = participating is not null,
        Participating      = participating,
        Status             = f.Status,
        Priority           = f.Priority,
        Assignee           = f.Assignee switch
        {
            "me"         => me,
            "unassigned" => "\0unassigned",
            _            => f.Assignee
        },
        Tag                = f.Label,
        Inbox              = f.Inbox,
        Sort               = f.Sort,
        OutsideHoursOnly   = f.Away,
        Team               = f.Team,
        MaxResults         = 0
    };

    private static string Clamp(string v, int max) => v.Length <= max ? v : v[..max];
}
