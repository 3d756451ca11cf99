using System;
using System.Collections.Generic;
using System.Linq;

namespace SelriTo.Web.Util;

// Tags on a support session. Stored as a comma-separated string: this is the
// single source of truth (CLAUDE.md RULE #10) and is filterable directly from
// chat_sessions without a join through the audit log.
//
// Kept web-layer and dependency-free; EF maps Tags as a plain nullable string.
public static class SessionTags
{
    // Limits keep a tag usable as a list filter, not a free-text field.
    public const int MaxTagLength = 40;

    /// <summary>
    /// Reading accepts ';' and '|' too, but Apply always writes back with ','.
    /// </summary>
    private static readonly char[] Separators = { ',', ';', '|' };

    // Parse a stored value into the canonical tag list, dropping empties.
    public static List<string> Split(string? raw)
    {
        var tags = new List<string>();
        if (string.IsNullOrWhiteSpace(raw)) return tags;
        foreach (var piece in raw.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = piece.Trim();
            if (trimmed.Length == 0) continue;
            // Overlong tags are dropped rather than truncated, so they disappear on the next
            // write.
            if (trimmed.Length > MaxTagLength) continue;
            tags.Add(trimmed);
        }
        return tags;
    }

    // Apply an operation and return the new stored value (null when empty).
    // Unknown operations are treated as "add".
    public static string? Apply(string? currentRaw, string op, string tag)
    {
        var tags = Split(currentRaw);
        // A null or blank tag makes "set" clear all tags and makes "add" a no-op.
        var current = (tag ?? string.Empty).Trim();

        IEnumerable<string> next = (op ?? "add").Trim().ToLowerInvariant() switch
        {
            "remove" => tags.Where(x => !string.Equals(x, current, StringComparison.OrdinalIgnoreCase)),
            "set" => string.IsNullOrEmpty(current) ? new List<string>() : new List<string> { current },
            _ => (string.IsNullOrEmpty(current) || tags.Any(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase)))
                ? tags
                : tags.Concat(new[] { current })
        };

        var list = next.ToList();
        // An empty result is stored as null so the column never holds an empty string.
        return list.Count == 0 ? null : string.Join(",", list);
    }
}
