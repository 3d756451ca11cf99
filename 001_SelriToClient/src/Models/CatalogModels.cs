using System.Text.Json;

namespace SelriTo.Client.Models;

/// <summary>A conversation label (GET api/v1/labels).</summary>
public sealed record LabelInfo(int LabelId, string Name, string? Color, string? Description);

/// <summary>An agent of the instance (GET api/v1/agents).</summary>
public sealed record AgentSummary(int UserId, string LoginName, string? NickName);

/// <summary>A reply template (GET api/v1/canned-responses).</summary>
public sealed record CannedResponseInfo(int CannedResponseId, string Title, string Body, string? Shortcut, bool IsOrgWide);

/// <summary>A macro (GET api/v1/macros); Actions is the server's action list as sent.</summary>
public sealed record MacroInfo(int MacroId, string Name, string? Visibility, JsonElement Actions);
