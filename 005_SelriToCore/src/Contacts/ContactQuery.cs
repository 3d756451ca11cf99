namespace SelriTo.Core.Contacts;

/// <summary>Which contacts an agent may see.</summary>
public enum ContactScope
{
    /// <summary>Every contact.</summary>
    All,
    /// <summary>Contacts with at least one conversation.</summary>
    Conversations,
    /// <summary>Contacts with a conversation the agent handles, is assigned or is mentioned in.</summary>
    Assigned,
}

/// <summary>One resolved filter condition: a contact field or an attribute, an operator and its value.</summary>
public sealed record ResolvedContactCondition(bool IsAttribute, string Target, string Op, string? Text, string Type, double? Number);

/// <summary>A page of the contact list.</summary>
public sealed record ContactQuery
{
    public static readonly IReadOnlyList<string> Sorts = new[] { "last_seen", "name", "created" };

    public ContactScope Scope { get; init; } = ContactScope.All;
    public string? ScopeAgent { get; init; }
    public int? OnlyContactId { get; init; }
    public string? Q { get; init; }
    public IReadOnlyList<ResolvedContactCondition> Conditions { get; init; } = Array.Empty<ResolvedContactCondition>();
    public string? ConversationLabel { get; init; }
    public DateTime? LastSeenSince { get; init; }
    /// <summary>A company id; 0 selects contacts without a company.</summary>
    public int? CompanyId { get; init; }
    public string? ContactLabel { get; init; }
    public string? Sort { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; } = 50;
}

public sealed record ContactListRow(SelriTo.Core.Domain.Contact Contact, int ConversationCount);

public sealed record ContactPage(IReadOnlyList<ContactListRow> Items, int Total);

/// <summary>A page of the company list.</summary>
public sealed record CompanyQuery
{
    public static readonly IReadOnlyList<string> Sorts = new[] { "name", "contacts", "open", "last_activity", "created" };

    public string? Q { get; init; }
    public bool OnlyWithOpen { get; init; }
    public IReadOnlyList<ResolvedContactCondition> Conditions { get; init; } = Array.Empty<ResolvedContactCondition>();
    public string? Sort { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; } = 50;
}

public sealed record CompanyRow(SelriTo.Core.Domain.Company Company, IReadOnlyList<string> Domains,
    int ContactCount, int OpenConversations, DateTime? LastActivityAt);

public sealed record CompanyPage(IReadOnlyList<CompanyRow> Items, int Total);
