using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;

namespace SelriTo.Dashboard.Services;

/// <summary>
/// The dashboard's fine-grained permission claims and policies. A user holds a permission when
/// in role `Admin` or when carrying claim `perm=&lt;key&gt;`; <see cref="Can"/> is the one check
/// both the UI gates and AddPolicies consult.
/// </summary>
public static class DashboardPermissions
{
    /// <summary>
    /// Claims carry the bare key ("reports.view"); the policy constants keep the "perm:" prefix.
    /// </summary>
    public const string ClaimType = "perm";

    public const string ReportsView = "perm:reports.view";
    public const string ConversationsManage = "perm:conversations.manage";
    public const string ContactsManage = "perm:contacts.manage";
    public const string KnowledgeBaseManage = "perm:kb.manage";
    public const string CannedResponsesManage = "perm:canned.manage";
    public const string TriggersManage = "perm:triggers.manage";
    public const string DepartmentsManage = "perm:departments.manage";
    public const string IpBlocksManage = "perm:ipblocks.manage";
    public const string LabelsManage = "perm:labels.manage";
    public const string AutomationManage = "perm:automation.manage";
    public const string MacrosManage = "perm:macros.manage";

    /// <summary>
    /// Only policies listed here are registered by AddPolicies; a new constant must be added too.
    /// </summary>
    private static readonly string[] AllPolicies =
    {
        ReportsView, ConversationsManage, ContactsManage, KnowledgeBaseManage, CannedResponsesManage,
        TriggersManage, DepartmentsManage, IpBlocksManage, LabelsManage, AutomationManage, MacrosManage
    };

    /// <summary>The bare permission key ("reports.view") a policy name maps to ("perm:reports.view").</summary>
    public static string Key(string policy) => policy.StartsWith("perm:", StringComparison.Ordinal) ? policy[5..] : policy;

    /// <summary>True when the user holds the permission — admin is the universal grant.</summary>
    public static bool Can(this ClaimsPrincipal user, string policy)
        => user.IsInRole("Admin") || user.HasClaim(ClaimType, Key(policy));

    /// <summary>
    /// Register a policy for each permission; AuthorizeView Policy="perm:…" then hides the element
    /// for users who lack it.
    /// </summary>
    public static void AddPolicies(AuthorizationOptions options)
    {
        // The loop variable is captured per iteration, so each assertion checks its own policy.
        foreach (var policy in AllPolicies)
        {
            options.AddPolicy(policy, p =>
            {
                // Anonymous users fail before the assertion runs.
                p.RequireAuthenticatedUser();
                // Uses the same Can check as the UI so policy and gates cannot disagree.
                p.RequireAssertion(ctx => ctx.User.Can(policy));
            });
        }
    }
}
