using System.Security.Claims;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Automation;
using SelriTo.Core.AI;
using Microsoft.Extensions.Configuration;
using SelriTo.Core.Conversations;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>Checks a rule's actions against the real state of the system: do the referenced
/// agents, departments, labels and canned responses exist, are they reachable from where the
/// rule runs, and - the part that must not be client-decided - may this user configure what
/// each action does.</summary>
public sealed class AutomationValidation
{
    private readonly IConversationRepository _conversations;
    private readonly IDepartmentRepository _departments;
    private readonly IUserRepository _users;
    private readonly ICannedResponseRepository _canned;
    private readonly IConfiguration _configuration;

    public AutomationValidation(IConversationRepository conversations, IDepartmentRepository departments,
        IUserRepository users, ICannedResponseRepository canned, IConfiguration configuration)
    { _conversations = conversations; _departments = departments; _users = users; _canned = canned; _configuration = configuration; }

    /// <summary>Normalises the actions in place (login names for agents and labels, since
    /// stored references match by name), rejecting anything unreachable from this rule.
    /// Null when everything checks out.</summary>
    public async Task<string?> CheckActionsAsync(IReadOnlyList<RuleAction> actions, ClaimsPrincipal user,
        bool isRule, bool shared, string? owner, CancellationToken ct)
    {
        // Stops at the first problem and returns its message; actions checked before that may
        // already have been rewritten in place.
        foreach (var a in actions)
        {
            // The admin-only check runs before the type-specific checks, so a non-admin gets this
            // message even when the action's value is also invalid.
            if (AutomationRules.IsAdminOnly(a.Type) && !user.IsInRole("Admin"))
                return "Only an administrator can add webhook or email actions.";

            switch (a.Type)
            {
                case "assign_agent":
                    // Only rules need the wider permission here; when isRule is false, assigning
                    // to an agent skips this check.
                    if (isRule && !Auth.Permissions.Can(user, "conversations.manage"))
                        return "Assigning to an agent in a rule needs the 'All conversations' permission.";
                    var target = await _users.GetSampleUserByLoginAsync(a.Value ?? "", ct);
                    // A null result, or a user with a blank login, both count as an unknown agent.
                    if (string.IsNullOrWhiteSpace(target?.LoginName))
                        return "No agent has the login '" + a.Value + "'.";
                    a.Value = target.LoginName; // store the canonical login, not the typed case
                    break;
                case "assign_department":
                    // The value is expected to be numeric here; a null or non-numeric value throws
                    // instead of returning a message.
                    if (await _departments.GetByIdAsync(int.Parse(a.Value!), ct) is null)
                        return "Department #" + a.Value + " does not exist.";
                    break;
                case "remove_label": case "add_label":
                    var labels = await _conversations.GetLabelsAsync(ct);
                    // Label names match without regard to case, and the stored value is replaced
                    // with the label's own spelling.
                    var label = labels.FirstOrDefault(l => string.Equals(l.Name, a.Value,
                        StringComparison.OrdinalIgnoreCase));
                    if (label is null) return "No label is called '" + a.Value + "'. Create it on the Labels page first.";
                    a.Value = label.Name;
                    break;
                case "ai_classify":
                    var settings = AiTriage.ParseSettings(a.Value, a.Extra);
                    // When the settings list no labels, Extra is left exactly as it was supplied.
                    if (settings.Labels.Count > 0)
                    {
                        // The AI must choose among labels that exist - a name nothing in the
                        // system carries would silently classify nothing.
                        var known = await _conversations.GetLabelsAsync(ct);
                        var canonical = new List<string>();
                        foreach (var name in settings.Labels)
                        {
                            var label2 = known.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
                            if (label2 is null)
                                return "No label is called '" + name + "'. Create it on the Labels page first.";
                            canonical.Add(label2.Name);
                        }
                        // Every listed name must resolve before Extra is rewritten, so a single
                        // unknown label leaves the action unchanged and rejects the whole set.
                        settings.Labels = canonical;
                        a.Extra = AiTriage.SerializeSettings(settings);
                    }
                    break;
                case "send_canned_response":
                    // As with departments, the value must parse as an integer or this throws.
                    var response = await _canned.GetByIdAsync(int.Parse(a.Value!), ct);
                    if (response is null) return "Canned response #" + a.Value + " does not exist.";
                    // Team responses have no AgentUserId. A personal one is allowed only for
                    // non-shared automation whose owner matches, ignoring case.
                    if (response.AgentUserId is not null
                        && (shared || !string.Equals(response.AgentUserId, owner, StringComparison.OrdinalIgnoreCase)))
                        return $"'{response.Title}' is a personal canned response; {(shared ? "shared automation can only send team ones" : "you can only send your own or team ones")}.";
                    break;
                case "send_webhook":
                    // A missing setting reads as false, so private targets are refused unless the
                    // setting is explicitly enabled.
                    var allowPrivate = _configuration.GetValue<bool>("Webhooks:AllowPrivateTargets");
                    if (!WebhookTarget.Validate(a.Value, allowPrivate, out var reason))
                        return "Webhook URL refused: it " + reason + ". Set Webhooks:AllowPrivateTargets if this receiver is deliberately internal.";
                    break;
            }
        }
        return null;
    }

    /// <summary>Whether this user may replace a rule's actions at all.</summary>
    public static bool MayChange(ClaimsPrincipal user, IEnumerable<RuleAction> existingActions)
        => user.IsInRole("Admin") || !existingActions.Any(a => AutomationRules.IsAdminOnly(a.Type));
}
