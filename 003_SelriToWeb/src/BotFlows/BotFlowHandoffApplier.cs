using SelriTo.Core.BotFlows;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;
using Microsoft.Extensions.Logging;

namespace SelriTo.Web.BotFlows;

/// <summary>
/// Puts the four things the bot collected onto the conversation: labels
/// via a session patch, the department and team via the repositories, and
/// the custom attributes through the automation repository.
/// </summary>
public sealed class BotFlowHandoffApplier : IBotFlowHandoffApplier
{
    private readonly ISessionRepository _sessions;
    private readonly IConversationRepository _conversations;
    private readonly IAutomationRepository _automation;
    private readonly IDepartmentRepository _departments;
    private readonly ITeamRepository _teams;
    private readonly Microsoft.Extensions.Logging.ILogger<BotFlowHandoffApplier>? _logger;

    public BotFlowHandoffApplier(ISessionRepository sessions, IConversationRepository conversations,
        IAutomationRepository automation, IDepartmentRepository departments, ITeamRepository teams,
        Microsoft.Extensions.Logging.ILogger<BotFlowHandoffApplier>? logger = null)
    {
        _sessions = sessions;
        _conversations = conversations;
        _automation = automation;
        _departments = departments;
        _teams = teams;
        _logger = logger;
    }

    public async Task ApplyAsync(int sessionId, BotFlowHandoffData data, CancellationToken ct = default)
    {
        // Four steps, each independent of the others, each worth trying
        // even when one of them fails.

        if (data.IsEmpty) return;

        // Labels: only those that exist as known labels. An unknown name is
        // dropped rather than created, so a typo in a flow cannot
        // silently grow the label set.
        await Try("labels", async () =>
        {
            // No labels means nothing to look up, so the label list is not fetched.
            if (data.Labels.Count == 0) return;

            // Case-insensitive lookup returning the stored spelling, so "vip" becomes the label's
            // own casing. Duplicate label names differing only in case would make ToDictionary
            // throw, which Try logs and skips.
            var known = (await _conversations.GetLabelsAsync(ct)).ToDictionary(l => l.Name, l => l.Name, StringComparer.OrdinalIgnoreCase);
            var labels = data.Labels.Select(l => known.TryGetValue(l.Trim(), out var name) ? name : null)
                .Where(l => l != null).Distinct().ToList();
            if (labels.Count == 0) return;

            await _sessions.PatchAsync(sessionId, row =>
            {
                // Through SessionTags rather than appended raw.
                var tags = row.Tags;
                foreach (var label in labels)
                {
                    var next = SessionTags.Apply(tags, "add", label);
                    // Stops at the first label that would push tags past 500 characters; the rest
                    // are dropped, keeping those already added.
                    if (next?.Length > 500) break;
                    tags = next;
                }
                // Returning false signals no change, so an unchanged row is not written.
                if (string.Equals(tags, row.Tags, StringComparison.Ordinal)) return false;
                row.Tags = tags;
                return true;
            }, ct);
        });

        // Department and team. Both are checked to exist first, so a node
        // that named a department this server does not have is a no-op.
        await Try("department", async () =>
        {
            if (data.DepartmentId is not { } departmentId) return;
            if (await _departments.GetByIdAsync(departmentId, ct) == null) return;

            await _sessions.PatchAsync(sessionId, row =>
            {
                // Already on this department: no write.
                if (row.DepartmentId == departmentId) return false;
                row.DepartmentId = departmentId;
                return true;
            }, ct);
        });

        await Try("team", async () =>
        {
            if (data.TeamId is not { } teamId) return;
            if (await _teams.GetAsync(teamId, ct) == null) return;
            await _teams.SetConversationTeamAsync(sessionId, teamId, ct);
        });

        // Attributes. Only keys that are valid attribute keys get through,
        // at most twenty, and each value is cut to 200 characters.
        await Try("attributes", async () =>
        {
            // Filters before Take, so up to twenty valid keys are kept even if invalid ones come
            // first.
            var attributes = data.Attributes
                .Where(kv => BotFlowNames.IsAttributeKey(kv.Key) && kv.Value != null)
                .Take(20)
                .ToDictionary(kv => kv.Key, kv => ((string?)(kv.Value.Length <= 200 ? kv.Value : kv.Value[..200]), (double?)null));
            if (attributes.Count > 0)
                await _automation.SetConversationAttributesAsync(sessionId, attributes, ct);
        });
    }

    private async Task Try(string what, Func<Task> apply)
    {
        try { await apply(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A handoff that half-applied is recoverable by hand. One that
            // threw and lost the whole conversation would not be.
            _logger?.LogWarning(ex, "Could not apply the bot flow's {What} to a conversation.", what);
        }
    }
}
