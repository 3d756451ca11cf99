/*
 * Data classes the dashboard sends to and reads from the server as JSON for agents, sign-in,
 * departments, teams, roles, labels, canned responses and mentions. Properties are settable so the
 * serializer can fill them. Non-nullable strings and lists start empty, so a field the server
 * leaves out reads as empty instead of null. Where a property's name differs from the server's
 * field, JsonPropertyName fixes the wire name.
 */
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

/// <summary>An agent as GET agents lists it.</summary>
public sealed class AgentInfo
{
    public int UserId { get; set; }
    public string LoginName { get; set; } = "";
    public string NickName { get; set; } = "";
    public string? Email { get; set; }
    /// <summary>1 for an administrator (the stored flag).</summary>
    public int IsAdmin { get; set; }
    /// <summary>
    /// Bound to the server's totpEnabled field.
    /// </summary>
    [JsonPropertyName("totpEnabled")] public bool TwoFactorEnabled { get; set; }
    /// <summary>
    /// Null when the server sends none.
    /// </summary>
    public int? MaxChats { get; set; }
}

public sealed class CreateAgentRequest
{
    public string LoginName { get; set; } = "";
    public string NickName { get; set; } = "";
    public string Password { get; set; } = "";
    public string Email { get; set; } = "";
    public bool IsAdmin { get; set; }
}

public sealed class UpdateAgentRequest
{
    public string NickName { get; set; } = "";
    public string Email { get; set; } = "";
    public bool IsAdmin { get; set; }
    /// <summary>
    /// Nullable here, unlike the empty-string default on CreateAgentRequest, so an update body can
    /// carry no password value.
    /// </summary>
    public string? Password { get; set; }
}

public sealed class AgentPreferences
{
    public string? TimeZone { get; set; }
}

/// <summary>The body POST auth/login takes.</summary>
public sealed class LoginRequest
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string? TotpCode { get; set; }
}

/// <summary>The sign-in answer (auth/login, sso/exchange); also what is kept in localStorage.</summary>
public sealed class LoginResponse
{
    public string Token { get; set; } = "";
    /// <summary>
    /// Holds the server's login field, which is a string login name and not a numeric id, despite
    /// the property being called UserId.
    /// </summary>
    [JsonPropertyName("login")] public string UserId { get; set; } = "";
    /// <summary>
    /// Filled from the server's nickName field.
    /// </summary>
    [JsonPropertyName("nickName")] public string DisplayName { get; set; } = "";
    public bool IsAdmin { get; set; }
    /// <summary>
    /// Null when the server sends no permission list.
    /// </summary>
    public string[]? Permissions { get; set; }
    /// <summary>
    /// The wire names for this flag and the next two differ from the property names, so renaming
    /// one of these properties doesn't change what it binds to.
    /// </summary>
    [JsonPropertyName("passwordIsDefault")] public bool UsingSeedPassword { get; set; }
    [JsonPropertyName("mustEnrolTwoFactor")] public bool TwoFactorEnrolmentRequired { get; set; }
    [JsonPropertyName("requiresTwoFactor")] public bool TwoFactorRequired { get; set; }
}

/// <summary>The outcome of a sign-in attempt as the Sign-in page shows it.</summary>
public sealed class LoginResult
{
    public bool IsSuccess { get; set; }
    public bool TwoFactorRequired { get; set; }
    public bool IsLicenseIssue { get; set; }
    public int StatusCode { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class DepartmentInfo
{
    /// <summary>
    /// The server sends plain id, name and description, and these attributes map them onto the
    /// longer property names.
    /// </summary>
    [JsonPropertyName("id")] public int DepartmentId { get; set; }
    [JsonPropertyName("name")] public string DepartmentName { get; set; } = "";
    [JsonPropertyName("description")] public string? DepartmentDesc { get; set; }
    public List<string> Agents { get; set; } = new();
}

public sealed class CreateDepartmentRequest
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
}

public sealed class UpdateDepartmentRequest
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
}

public sealed class TeamInfo
{
    /// <summary>
    /// Bound to the snake_case name team_id, unlike the camelCase names used elsewhere here.
    /// </summary>
    [JsonPropertyName("team_id")] public int TeamId { get; set; }
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public string? Description { get; set; }
    public List<string> Members { get; set; } = new();
}

public sealed class RolesInfo
{
    public List<RoleInfo> Roles { get; set; } = new();
    public List<PermissionInfo> Permissions { get; set; } = new();
    public Dictionary<string, string> Assignments { get; set; } = new();
}

public sealed class RoleInfo
{
    public string Name { get; set; } = "";
    public List<string> Permissions { get; set; } = new();
}

public sealed class PermissionInfo
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>
/// Has the same fields as the client library's LabelInfo record, but is a separate mutable class in
/// the dashboard's namespace, so the two types can't stand in for each other.
/// </summary>
public sealed class LabelInfo
{
    public int LabelId { get; set; }
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public string? Description { get; set; }
}

public sealed class CannedResponseInfo
{
    public int CannedResponseId { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Shortcut { get; set; }
    public bool IsOrgWide { get; set; }
    public string? AgentUserId { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class MentionInfo
{
    public int MentionId { get; set; }
    public int SessionId { get; set; }
    public DateTime? ReadAt { get; set; }
    /// <summary>
    /// This property and the two renamed ones below read mentionedByName, conversationName and
    /// notePreview, while MentionedBy keeps its own name.
    /// </summary>
    [JsonPropertyName("mentionedByName")] public string? ByName { get; set; }
    public string MentionedBy { get; set; } = "";
    [JsonPropertyName("conversationName")] public string? DisplayName { get; set; }
    [JsonPropertyName("notePreview")] public string Preview { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}
