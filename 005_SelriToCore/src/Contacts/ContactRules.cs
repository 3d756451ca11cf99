using System.Text.RegularExpressions;

namespace SelriTo.Core.Contacts;

/// <summary>Rules of a contact's own values and of matching a conversation to a contact.</summary>
public static class ContactRules
{
    /// <summary>The name a contact gets when nobody has told us a real one.</summary>
    public const string PlaceholderName = "Visitor";

    public enum LinkKind { Create, Existing }

    /// <summary>What to do with a conversation: link an existing contact (maybe adopting the email) or create one.</summary>
    public sealed record LinkDecision(LinkKind Kind, int? ContactId, bool AdoptEmail);

    private static readonly Regex EmailShape = new(
        @"^[a-z0-9!#$%&'*+/=?^_`{|}~.-]+@[a-z0-9](?:[a-z0-9-]*[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)+$",
        RegexOptions.CultureInvariant);

    private static readonly Regex NumberedPlaceholder = new(
        @"^(visitor|guest|anonymous|customer|user)(?:[\s_#-]*[0-9a-z]*[0-9][0-9a-z]*)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Trimmed text without control characters, cut to <paramref name="max"/>; null when nothing is left.</summary>
    public static string? Clean(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = new string(value.Where(ch => !char.IsControl(ch)).ToArray()).Trim();
        if (text.Length == 0) return null;
        return text.Length <= max ? text : text[..max].TrimEnd();
    }

    /// <summary>The matching key of an address: trimmed and lower case; null when it is no address.</summary>
    public static string? NormalizeEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        var key = email.Trim().ToLowerInvariant();
        if (key.Length > 254 || key.IndexOf('@') != key.LastIndexOf('@') || key.Contains("..")) return null;
        var at = key.IndexOf('@');
        if (at < 1 || at > 64 || key.StartsWith('.') || key[at - 1] == '.') return null;
        return EmailShape.IsMatch(key) ? key : null;
    }

    /// <summary>True for a name nobody chose: blank, "Visitor", "guest_12", or an address.</summary>
    public static bool IsPlaceholderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        var trimmed = name.Trim();
        return NumberedPlaceholder.IsMatch(trimmed) || NormalizeEmail(trimmed) is not null;
    }

    /// <summary>
    /// The name for a new contact: the given name when it is a real one, else the placeholder. A
    /// visitor is never named after an address, their own <paramref name="emailKey"/> or any other.
    /// </summary>
    public static string NameFor(string? displayName, string? emailKey)
    {
        var name = Clean(displayName, 100);
        if (name is null || IsPlaceholderName(name) || string.Equals(name, emailKey, StringComparison.OrdinalIgnoreCase))
            return PlaceholderName;
        return name;
    }

    /// <summary>
    /// True when a visitor id is stable enough to tie conversations to one contact: not blank, not
    /// the erased marker and not the one-off id of an offline message.
    /// </summary>
    public static bool IsLinkableVisitorId(string? visitorId)
        => !string.IsNullOrWhiteSpace(visitorId) && visitorId.Trim().Length >= 4
           && visitorId != "erased" && !visitorId.StartsWith("offline_", StringComparison.Ordinal);

    /// <summary>
    /// Email wins; without an email match, the contact of the same visitor id is reused when it
    /// has no address yet (adopting this one) or when no address was given. A visitor id whose
    /// contact carries a different address is a different person: a new contact.
    /// </summary>
    public static LinkDecision Decide(string? emailKey, int? byEmailId, (int ContactId, string? EmailNormalized)? byVisitor)
    {
        if (byEmailId is { } id) return new LinkDecision(LinkKind.Existing, id, false);
        if (byVisitor is { } visitor)
        {
            if (emailKey is null) return new LinkDecision(LinkKind.Existing, visitor.ContactId, false);
            if (visitor.EmailNormalized is null) return new LinkDecision(LinkKind.Existing, visitor.ContactId, true);
            if (visitor.EmailNormalized == emailKey) return new LinkDecision(LinkKind.Existing, visitor.ContactId, false);
        }
        return new LinkDecision(LinkKind.Create, null, false);
    }
}
