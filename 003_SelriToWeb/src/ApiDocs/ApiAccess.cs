namespace SelriTo.Web.ApiDocs;

/// <summary>
/// The API Access Tiers the Public API docs describe (Agent / Permission / Admin),
/// plus endpoints that need no credential at all.
/// </summary>
public enum ApiAccess { Agent, Permission, Admin, Anonymous }
