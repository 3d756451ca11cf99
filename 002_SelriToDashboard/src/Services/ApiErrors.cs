using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>Resolving was refused because required conversation attributes are still empty.</summary>
public sealed class ResolveBlockedException(string message, List<ContactAttributeDefinition> missing) : Exception(message)
{
    /// <summary>The attributes to fill in before the conversation can be resolved.</summary>
    public List<ContactAttributeDefinition> Missing { get; } = missing;
}

/// <summary>A conversation merge the server refused; <see cref="Code"/> tells why (for example a different contact).</summary>
public sealed class MergeRefusedException(string message, string? code) : Exception(message)
{
    public string? Code { get; } = code;
}
