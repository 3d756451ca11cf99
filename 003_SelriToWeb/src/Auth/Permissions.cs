using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System;

namespace SelriTo.Web.Auth
{
    /// <summary>
    /// Permission-based authorisation: finer grained than "any logged-in agent can do this".
    ///
    /// An administrator is unchanged: an account whose <c>IsAdmin</c> flag is set holds every
    /// permission and signs in as <c>Admin</c>, so there is no way to lock an administrator out.
    /// A normal account instead gets a role built from some of the permissions below, and its
    /// JWT carries one <c>perm</c> claim per permission it was granted. A role is just a named
    /// set of permissions, and which role an account has is assigned in a setting rather than
    /// stored on the account.
    ///
    /// Endpoints that are deliberately restricted to administrators keep plain
    /// <c>[Authorize(Roles = "Admin")]</c> and cannot be granted.
    /// </summary>
    public static class Permissions
    {
        // The role definitions and the assignments of roles to logins are two separate settings.
        public const string DefinitionsSetting = "Roles.Definitions";
        /// <summary>
        /// Both settings hold JSON. Assignments refer to role definitions by name,
        /// case-insensitively.
        /// </summary>
        public const string AssignmentsSetting = "Roles.Assignments";

        public const string ClaimType = "perm";

        // Broad jobs. Deliberately coarse: a single permission per job keeps
        // a role definition skimmable.

        /// <summary>See team-wide dashboard figures and agent performance, not just their own.</summary>
        public const string ReportsView = "reports.view";

        /// <summary>Read every agent's transcripts, export them, change status / assignee on any
        /// conversation, and export/delete offline messages.</summary>
        public const string ConversationsManage = "conversations.manage";

        /// <summary>Look up everything held about a visitor, and answer access/erasure
        /// requests.</summary>
        public const string ContactsManage = "contacts.manage";

        /// <summary>Add, edit and remove what the AI assistant answers from (articles, websites,
        /// documents, snippets), test it on the bot test bench, and write, publish and organise the
        /// public help center.</summary>
        public const string KnowledgeBaseManage = "kb.manage";

        /// <summary>Create, edit and delete canned responses shared with the whole team.</summary>
        public const string CannedResponsesManage = "canned.manage";

        /// <summary>Create and change the proactive triggers shown to website visitors.</summary>
        public const string TriggersManage = "triggers.manage";

        /// <summary>Create departments and teams and choose who works in them.</summary>
        public const string DepartmentsManage = "departments.manage";

        /// <summary>Block and unblock visitor IP addresses.</summary>
        public const string IpBlocksManage = "ipblocks.manage";

        /// <summary>Create, rename, recolour and delete the labels agents attach to conversations.</summary>
        public const string LabelsManage = "labels.manage";

        /// <summary>Change automation rules, auto-assignment, SLA policies and the conversation
        /// attributes required to resolve.</summary>
        public const string AutomationManage = "automation.manage";

        /// <summary>Create, edit and delete the macros shared with the whole team.</summary>
        public const string MacrosManage = "macros.manage";

        // Caps, so a role definition kept per site cannot grow without bound.
        public const int MaxRoles = 50;
        /// <summary>
        /// The length cap is checked after whitespace runs are collapsed.
        /// </summary>
        public const int MaxRoleNameLength = 50;

        /// <summary>The permissions an account can hold. Granting anything not on this list is ignored.</summary>
        public static bool IsKnown(string permission) => permission != null && Known.Contains(permission);

        /// <summary>The authorisation policy name for a permission, as used with
        /// <c>[Authorize(Policy = Permissions.Policies.X)]</c>.</summary>
        public static string Policy(string permission) => "perm:" + permission;

        /// <summary>True when the principal holds the permission, either as an administrator (who
        /// implicitly holds every permission) or because the claim is present.</summary>
        public static bool Can(this ClaimsPrincipal user, string permission) =>
            user.IsInRole("Admin") || user.HasClaim(ClaimType, permission);

        // -- Role definitions and assignments

        /// <summary>
        /// The role definitions from the setting value, [{"name":"...","permissions":["..."]}].
        /// Unknown permission names are dropped, and an empty permission list is kept. A role whose
        /// name is blank, reserved, or longer than <see cref="MaxRoleNameLength"/> is dropped, and
        /// the first definition of a name wins. At most <see cref="MaxRoles"/> roles are read.
        /// An absent or corrupt document is no roles at all.
        /// </summary>
        public static IReadOnlyList<RoleDefinition> ParseDefinitions(string raw)
        {
            // Returns an empty list, never null, for any unusable input.
            var roles = new List<RoleDefinition>();

            if (string.IsNullOrWhiteSpace(raw))
            {
                return roles;
            }

            try
            {
                // Names are compared after normalising, so "Team  Leads" and "team leads" are the
                // same role and only the first is kept.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                {
                    return roles;
                }

                foreach (var entry in doc.RootElement.EnumerateArray())
                {
                    // Checked before an entry is validated, so skipped entries do not use up the
                    // MaxRoles allowance.
                    if (roles.Count >= MaxRoles)
                    {
                        break;
                    }

                    if (entry.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var name = NormalizeName(ReadString(entry, "name"));
                    if (name == null || !names.Add(name))
                    {
                        continue;
                    }

                    var permissions = new List<string>();
                    // Property names are matched case-insensitively. A missing or non-array
                    // "permissions" gives a role with no permissions, and that role is kept.
                    if (TryGetProperty(entry, "permissions", out var list) && list.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in list.EnumerateArray())
                        {
                            // A non-string item becomes null, which IsKnown rejects. Known names
                            // are compared ordinally, so "Reports.View" is dropped.
                            var permission = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                            // Duplicates within one role are kept only once.
                            if (IsKnown(permission) && !permissions.Contains(permission!))
                            {
                                permissions.Add(permission!);
                            }
                        }
                    }

                    roles.Add(new RoleDefinition(name, permissions));
                }
            }
            catch (JsonException)
            {
                // A parse error discards the roles already read, so a corrupt document never
                // grants half of its roles.
                roles.Clear();
            }

            return roles;
        }

        public static string SerializeDefinitions(IEnumerable<RoleDefinition> roles) =>
            JsonSerializer.Serialize(roles.Select(r => new { name = r.Name, permissions = r.Permissions }));

        /// <summary>
        /// The role assignments from the setting value, {"login":"role name",...}.
        /// Entries with a blank login or an invalid role name are dropped.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ParseAssignments(string raw)
        {
            // Logins compare case-insensitively. A later key that differs only in case overwrites
            // an earlier one, so here the last entry wins, unlike role definitions.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(raw))
            {
                return map;
            }

            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return map;
                }

                foreach (var item in doc.RootElement.EnumerateObject())
                {
                    // The role is only normalised here and not checked against the definitions. An
                    // assignment to a role that doesn't exist resolves to no permissions in
                    // Resolve.
                    var role = item.Value.ValueKind == JsonValueKind.String ? NormalizeName(item.Value.GetString()) : null;
                    if (role != null && !string.IsNullOrWhiteSpace(item.Name))
                    {
                        // Logins are trimmed on read, but Resolve looks up the login exactly as
                        // given.
                        map[item.Name.Trim()] = role;
                    }
                }
            }
            catch (JsonException)
            {
                // As with definitions, a parse error yields no assignments at all.
                map.Clear();
            }

            return map;
        }

        /// <summary>
        /// Keys are sorted so the stored value keeps the same order however the assignments were
        /// built.
        /// </summary>
        public static string SerializeAssignments(IReadOnlyDictionary<string, string> assignments) =>
            JsonSerializer.Serialize(assignments.OrderBy(a => a.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Key, a => a.Value));

        /// <summary>The permissions granted by the role assigned to the login; nothing when there is
        /// no assignment or the assigned role doesn't exist.</summary>
        public static IReadOnlyList<string> Resolve(string login, string? definitionsRaw, string? assignmentsRaw)
        {
            var assignments = ParseAssignments(assignmentsRaw);
            if (!assignments.TryGetValue(login, out var roleName))
            {
                return Array.Empty<string>();
            }

            // Both settings are parsed again on every call. Nothing is cached here.
            var role = ParseDefinitions(definitionsRaw).FirstOrDefault(r =>
                string.Equals(r.Name, roleName, StringComparison.OrdinalIgnoreCase));

            return role?.Permissions ?? Array.Empty<string>();
        }

        /// <summary>The role name with runs of whitespace collapsed to one space, or null when it is
        /// unusable: blank, too long, one of the reserved names "Admin" and "Administrator"
        /// (case-insensitive), or holding control characters.</summary>
        public static string? NormalizeName(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // A null separator array splits on any whitespace, so "  Team \t Leads " becomes "Team
            // Leads".
            var name = string.Join(' ', raw.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
            if (name.Length > MaxRoleNameLength)
            {
                return null;
            }

            // The reserved names are compared after collapsing, so " admin " is rejected too. Tabs
            // and newlines are already removed by the split, so only other control characters
            // reach this check.
            if (name.Equals("Admin", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Administrator", StringComparison.OrdinalIgnoreCase) ||
                name.Any(char.IsControl))
            {
                return null;
            }

            return name;
        }

        /// <summary>A named set of permissions.</summary>
        public sealed record RoleDefinition(string Name, IReadOnlyList<string> Permissions);

        private static string? ReadString(JsonElement obj, string name)
        {
            return TryGetProperty(obj, name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        /// <summary>
        /// Returns the first property whose name matches case-insensitively, so in a document with
        /// repeated keys the earliest one is used.
        /// </summary>
        private static bool TryGetProperty(JsonElement obj, string name, out JsonElement value)
        {
            foreach (var property in obj.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// The complete list of permissions, with a label and a one-line description each, so that
        /// an administrator knows the effect of granting it rather than having to guess from the
        /// name.
        /// </summary>
        public static readonly IReadOnlyList<(string Name, string Label, string Description)> All = new[]
        {
            (ReportsView, "Reports", "See team-wide dashboard figures and agent performance, not just their own."),
            (ConversationsManage, "All conversations", "Read every agent's transcripts, export them, change status and assignee on any conversation, and export or delete offline messages."),
            (ContactsManage, "Contacts and privacy", "Look up everything held about a visitor and answer access or erasure requests."),
            (KnowledgeBaseManage, "Knowledge base and help center", "Add, edit and remove what the AI assistant answers from (articles, websites, documents, snippets), test it on the bot test bench, and write, publish and organise the public help center."),
            (CannedResponsesManage, "Team canned responses", "Create, edit and delete canned responses shared with the whole team."),
            (TriggersManage, "Proactive triggers", "Create and change the invitations shown to website visitors."),
            (DepartmentsManage, "Departments and teams", "Create departments and teams and choose who works in them."),
            (IpBlocksManage, "Blocked visitors", "Block and unblock visitor IP addresses."),
            (LabelsManage, "Conversation labels", "Create, rename, recolour and delete the labels agents apply to conversations."),
            (AutomationManage, "Automation", "Change automation rules, auto-assignment, SLA policies and the conversation attributes required to resolve. Rules that send webhooks or email, or assign conversations to a person, stay with administrators and team leads who can see every conversation."),
            (MacrosManage, "Team macros", "Create, edit and delete the macros shared with the whole team."),
        };

        /// <summary>
        /// Static fields initialise in textual order, so this must stay below All. Placed above it,
        /// it would read All while All is still null.
        /// </summary>
        private static readonly HashSet<string> Known = new(All.Select(p => p.Name), StringComparer.Ordinal);

        /// <summary>Authorisation policy names, one per permission, for use with
        /// <c>[Authorize(Policy = Permissions.Policies.ReportsView)]</c>.</summary>
        public static class Policies
        {
            /// <summary>
            /// These must give the same string as Policy(permission), which is "perm:" followed by
            /// the permission name.
            /// </summary>
            public const string ReportsView = "perm:" + Permissions.ReportsView;
            public const string ConversationsManage = "perm:" + Permissions.ConversationsManage;
            public const string ContactsManage = "perm:" + Permissions.ContactsManage;
            public const string KnowledgeBaseManage = "perm:" + Permissions.KnowledgeBaseManage;
            public const string CannedResponsesManage = "perm:" + Permissions.CannedResponsesManage;
            public const string TriggersManage = "perm:" + Permissions.TriggersManage;
            public const string DepartmentsManage = "perm:" + Permissions.DepartmentsManage;
            public const string IpBlocksManage = "perm:" + Permissions.IpBlocksManage;
            public const string LabelsManage = "perm:" + Permissions.LabelsManage;
            public const string AutomationManage = "perm:" + Permissions.AutomationManage;
            public const string MacrosManage = "perm:" + Permissions.MacrosManage;
        }
    }
}
