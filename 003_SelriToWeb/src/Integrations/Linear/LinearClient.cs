/*
 * Defines immutable records for Linear teams and issues, which compare by value rather than by
 * reference.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SelriTo.Web.Integrations.Linear;

/* Discovery and issue shapes for the link-an-existing-issue picker. */
public sealed record LinearTeam(string Id, string Name, string Key);

/// <summary>
/// The state fields and Priority are nullable, so an issue can be represented without a workflow
/// state or a priority.
/// </summary>
public sealed record LinearIssue(
    string Id,
    string Identifier,
    string Title,
    string Url,
    string? StateName,
    string? StateType,
    string? StateColor,
    int? Priority);
