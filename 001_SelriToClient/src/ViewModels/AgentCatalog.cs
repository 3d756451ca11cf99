using SelriTo.Client.Models;
using SelriTo.Client.Services;

namespace SelriTo.Client.ViewModels;

/// <summary>
/// Directory state the agent pane needs: the label names, the agent roster (login → name),
/// the reply templates and macros, and the draft signature. A server that lacks one of
/// these lookups degrades to that feature simply not appearing.
/// </summary>
public sealed class AgentCatalog
{
    public string MyLogin { get; private set; } = "";

    /// <summary>The labels available on the server.</summary>
    public IReadOnlyList<LabelInfo> Labels { get; private set; } = Array.Empty<LabelInfo>();

    /// <summary>Every agent on the instance.</summary>
    public IReadOnlyList<AgentSummary> Agents { get; private set; } = Array.Empty<AgentSummary>();

    /// <summary>Reply templates.</summary>
    public IReadOnlyList<CannedResponseInfo> CannedResponses { get; private set; } = Array.Empty<CannedResponseInfo>();

    public IReadOnlyList<MacroInfo> Macros { get; private set; } = Array.Empty<MacroInfo>();

    /// <summary>This agent's draft signature, possibly empty.</summary>
    public string Signature { get; private set; } = "";

    /// <summary>The failed-to-load sections, one line each.</summary>
    public IReadOnlyList<string> LoadErrors { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Fetch the five lookups one after another, each degrading independently: a failure
    /// in one section still keeps the others. <see cref="SelriToApiException"/> with
    /// <see cref="SelriToApiException.EndpointMissing"/> is the no-op path, not an error worth
    /// reporting; session loss is re-thrown so the caller reacts once.
    /// </summary>
    public static async Task<AgentCatalog> LoadAsync(SelriToApiClient api, string myLogin, CancellationToken ct = default)
    {
        var errors = new List<string>();
        var catalog = new AgentCatalog { MyLogin = myLogin };

        async Task<T> OptionalAsync<T>(string what, Func<Task<T>> load, T fallback)
        {
            // The session-expired catch must stay first, or the general catch below would turn a
            // lost session into one more load note.
            try { return await load(); }
            catch (SelriToSessionExpiredException) { throw; }
            catch (SelriToApiException e) when (e.EndpointMissing) { return fallback; }
            catch (Exception e) { errors.Add(what + ": " + e.Message); return fallback; }
        }

        // Sections load in this order, so notes in LoadErrors appear in the same order. A failure
        // here does not stop the later sections.
        catalog.Labels = await OptionalAsync("labels", async () => await api.GetLabelsAsync(ct), Array.Empty<LabelInfo>());
        catalog.Agents = await OptionalAsync("agents", async () => await api.GetAgentsAsync(ct), Array.Empty<AgentSummary>());
        catalog.CannedResponses = await OptionalAsync("canned responses", async () => await api.GetCannedResponsesAsync(ct), Array.Empty<CannedResponseInfo>());
        catalog.Macros = await OptionalAsync("macros", async () => await api.GetMacrosAsync(ct), Array.Empty<MacroInfo>());
        // An unavailable signature reads the same as an empty one.
        catalog.Signature = await OptionalAsync("signature", () => api.GetSignatureAsync(ct), "");
        // This stays empty when every section loaded or only endpoints were missing.
        catalog.LoadErrors = errors;
        return catalog;
    }

    /// <summary>Build the catalog directly from already-fetched lists, defaulting missing
    /// ones to empty.</summary>
    public static AgentCatalog Create(
        string myLogin,
        IEnumerable<LabelInfo>? labels = null,
        IEnumerable<AgentSummary>? agents = null,
        IEnumerable<CannedResponseInfo>? canned = null,
        IEnumerable<MacroInfo>? macros = null,
        string signature = "")
        => new()
        {
            MyLogin = myLogin,
            Labels = labels?.ToList() ?? [],
            Agents = agents?.ToList() ?? [],
            CannedResponses = canned?.ToList() ?? [],
            Macros = macros?.ToList() ?? [],
            Signature = signature ?? "",
        };

    /// <summary>
    /// A login rendered as the agent's display name. Unknown logins, and agents without a
    /// nickname, stay logins.
    /// </summary>
    public string AgentName(string? login)
    {
        // Null, empty or whitespace logins show as "Unassigned" and never reach the roster.
        if (string.IsNullOrWhiteSpace(login)) return "Unassigned";
        // The login matches regardless of case, and with duplicate logins the first entry wins.
        // Each call scans the whole roster.
        var agent = Agents.FirstOrDefault(a => string.Equals(a.LoginName, login, StringComparison.OrdinalIgnoreCase));
        // A roster entry with a blank nickname still falls back to the raw login.
        return agent is not null && !string.IsNullOrWhiteSpace(agent.NickName) ? agent.NickName : login;
    }
}
