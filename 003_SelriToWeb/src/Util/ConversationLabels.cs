using System.Text.RegularExpressions;

namespace SelriTo.Web.Util;

/// <summary>
/// Operations on a conversation's <c>Tags</c> column and on label names and colours,
/// so callers can't drift apart on how to clean a name or rename a value.
/// Matching of tag values is case-insensitive.
/// </summary>
public static partial class ConversationLabels
{
    public const int MaxTagsLength = 500;
    public const int MaxLabels = 200;
    public const string DefaultColor = "#64748b"; // Slate

    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex HexColor();

    /// <summary>
    /// The label name a person typed, trimmed and with inner whitespace collapsed — or
    /// null when it can't be stored as one value in a comma, semicolon or pipe
    /// separated list. <paramref name="error"/> says why it was refused.
    /// </summary>
    public static string? NormalizeName(string? raw, out string? error)
    {
        error = null;
        // Splitting on null splits on any whitespace, so tabs and line breaks inside a name become
        // single spaces.
        var collapsed = string.Join(' ', (raw ?? string.Empty).Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries));

        if (collapsed.Length == 0)
        {
            error = "Name is required.";
            return null;
        }

        if (collapsed.Length > SessionTags.MaxTagLength)
        {
            error = $"Name must be {SessionTags.MaxTagLength} characters or fewer.";
            return null;
        }

        // The value is stored in a comma, semicolon or pipe separated list, so these would corrupt the list. Control characters would too.
        if (collapsed.IndexOfAny([',', ';', '|']) >= 0 || collapsed.Any(char.IsControl))
        {
            error = "Name must not contain a comma, semicolon, pipe or control character.";
            return null;
        }

        return collapsed;
    }

    /// <summary>A lowercase #rrggbb colour, the default colour when blank — or null when it isn't one.</summary>
    public static string? NormalizeColor(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return DefaultColor;
        }

        var value = raw.Trim();
        // The pattern accepts only six hex digits. Three-digit colours and names like "red" return
        // null.
        return HexColor().IsMatch(value) ? value.ToLowerInvariant() : null;
    }

    /// <summary>
    /// <paramref name="tags"/> with <paramref name="oldName"/> replaced by
    /// <paramref name="newName"/>. Returned unchanged when nothing was replaced, and
    /// null when no value is left. Two values folding into one are kept once.
    /// </summary>
    public static string? RenameTag(string? tags, string oldName, string newName)
    {
        var values = SessionTags.Split(tags);
        var changed = false;
        var result = new List<string>();

        foreach (var value in values)
        {
            var mapped = string.Equals(value, oldName, StringComparison.OrdinalIgnoreCase) ? newName : value;
            // The equality check on the reference tells a real replacement apart from a value left
            // unchanged, even when the new name equals the old one except for case.
            if (!ReferenceEquals(mapped, value))
            {
                changed = true;
            }

            if (!result.Contains(mapped, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(mapped);
            }
            else
            {
                // Dropping a duplicate still counts as a change, so a list with an existing
                // duplicate is rewritten without it.
                changed = true;     // two old labels folding into one
            }
        }

        if (!changed)
        {
            // When nothing changed, the input comes back untouched, with its original separators
            // and spacing and null kept as null.
            return tags;
        }

        return result.Count == 0 ? null : string.Join(",", result);
    }
}
