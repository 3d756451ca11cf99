using System;

namespace SelriTo.Web.Util;

// Free-form, agent-written notes on a support session. Tags are kept
// separately in SessionTags.
public static class SessionNotes
{
    public const int MaxLength = 8000;

    // Normalised in and out: the stored value is trimmed and hard-capped.
    public static string? Normalize(string? notes)
    {
        // Whitespace-only notes are stored as null, not an empty string.
        if (string.IsNullOrWhiteSpace(notes)) return null;
        var text = notes.Trim();
        // The same cap every writer goes through, so the column can never be
        // written past its limit regardless of which handler set it.
        return text.Length > MaxLength ? text[..MaxLength] : text;
    }
}
