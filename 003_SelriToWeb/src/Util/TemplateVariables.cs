using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.Util;

/// <summary>
/// Substitutes <c>{{variable}}</c> placeholders in canned replies, offline
/// messages and operator templates (<c>{{ company_name }}</c>).
///
/// Values are escaped for the channel the reply is rendered into, because the
/// same operator text reaches HTML emails, WhatsApp, Facebook Messenger and the
/// plain inbox view. Substituting into the wrong context is how a visitor's
/// display name ends up executing as markup.
///
/// Unknown placeholders are left exactly as typed and returned in
/// <see cref="Result.Unresolved"/>, so an operator sees the typo in a draft
/// rather than a hole in a template that read fine in the editor preview.
/// </summary>
public static partial class TemplateVariables
{
    // {{ word }}, word = letters, digits, underscore, dot, hyphen. The bounded
    // class keeps the engine off pathological inputs a visitor could type.
    [GeneratedRegex(@"\{\{\s*([A-Za-z0-9_.\-]{1,80})\s*\}\}")]
    private static partial Regex Variable();

    /// <summary>
    /// Any channel not listed falls through to Text, which applies no escaping. This switch never
    /// yields Html, so HTML callers must request that format explicitly.
    /// </summary>
    public static TemplateFormat FormatFor(string channelType) => channelType switch
    {
        "whatsapp" or "twilio_whatsapp" => TemplateFormat.WhatsApp,
        _ => TemplateFormat.Text,
    };

    /// <param name="values">
    /// Flat, already-resolved values keyed by dotted name (<c>contact.email</c>).
    /// Keys are matched case-insensitively. An entry with a null or empty value
    /// is treated as missing rather than substituted as nothing: a reply that
    /// opens with "Hello , thanks for the details" is a worse failure than one
    /// that still shows <c>{{contact.name}}</c> and gets noticed.
    /// </param>
    public static Result Render(string? template, IReadOnlyDictionary<string, string?> values, TemplateFormat format)
    {
        // A missing value is returned exactly as written, so a reply is never
        // rendered with an invented or empty token in it. ValuesForAsync
        // returns the one shape every caller already builds, a
        // case-insensitive dictionary.
        if (string.IsNullOrEmpty(template) || !template.Contains("{{", StringComparison.Ordinal))
            return new Result(template ?? string.Empty, []);

        var unresolved = new List<string>();

        var text = Variable().Replace(template, match =>
        {
            // Lowercasing the name means a caller passing an ordinal dictionary must use lowercase
            // keys; with the case-insensitive one from ValuesForAsync this is harmless. For
            // example, {{ Contact.Name }} looks up "contact.name".
            var name = match.Groups[1].Value.ToLowerInvariant();
            // A present key with a null or empty value is reported as unresolved, the same as an
            // absent key.
            if (values.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value))
                return Escape(value, format);

            // Each placeholder is reported once, however often it appears. The list holds the full
            // match including braces and spacing, so "{{x}}" and "{{ x }}" are listed as two
            // entries.
            if (!unresolved.Contains(match.Value)) unresolved.Add(match.Value);
            // The untouched match keeps the operator's original spacing and case in the output.
            return match.Value;
        });

        return new Result(text, unresolved);
    }

    public static string Escape(string value, TemplateFormat format) => format switch
    {
        // Angle brackets, ampersands and quotes cannot reach an HTML context
        // as-is. Attribute and JavaScript contexts are not handled by this helper
        // and must stay confined to text nodes until they are covered here.
        TemplateFormat.Html => WebUtility.HtmlEncode(value),
        // WhatsApp has no HTML entities; a name containing "*" would otherwise open
        // a bold span across the operator's signature. None of the HTML characters
        // carry WhatsApp markup, so they are left alone rather than shown literally.
        TemplateFormat.WhatsApp => NeutraliseWhatsApp(value),
        _ => value,
    };

    // Breaks every marker by inserting a zero-width space after each marker
    // character. The clip is then different from anything a visitor could have
    // produced, which is the honest answer: it was never bold text, and pretending
    // it was is how an impersonation gets through a plain "*name*" strip.
    private static string NeutraliseWhatsApp(string value)
    {
        // This is the fast path: with no marker character the input string is returned without
        // copying.
        if (value.IndexOfAny(['*', '_', '~', '`']) < 0) return value;

        // The extra 8 is only a starting allowance for inserted characters; the builder grows if a
        // value has more markers.
        var sb = new StringBuilder(value.Length + 8);
        foreach (var c in value)
        {
            sb.Append(c);
            // The zero-width space follows every marker, so "*Ann*" becomes "*", ZWSP, "Ann*",
            // ZWSP: 7 characters from 5.
            if (c is '*' or '_' or '`' or '~') sb.Append('\u200B');
        }
        return sb.ToString();
    }

    /// <summary>
    /// The standard value set, from the data a reply or email is actually about to use.
    ///
    /// When the session has a live contact record, that record wins over the
    /// snapshot on the session row: editing the name on the contact should be
    /// what the next message from them uses.
    /// </summary>
    public static async Task<Dictionary<string, string?>> ValuesForAsync(
        SupportSession session, SampleUser? agent, IContactRepository contacts, CancellationToken ct)
    {
        // OrdinalIgnoreCase here is what lets Render find keys whatever case the template uses.
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["conversation.id"] = session.SessionId.ToString(),

            // Session columns are caller supplied, so blank values are stored as null:
            // a whitespace value would otherwise win the lookup and render as blanks
            // instead of leaving the placeholders visible.
            ["contact.name"] = string.IsNullOrWhiteSpace(session.DisplayName) ? null : session.DisplayName.Trim(),
            ["contact.email"] = string.IsNullOrWhiteSpace(session.Email) ? null : session.Email.Trim(),

            ["agent.name"] = agent == null ? null : string.IsNullOrWhiteSpace(agent.NickName) ? agent.LoginName : agent.NickName,
            ["agent.email"] = agent?.Email,
        };

        if (session.ContactId is { } contactId && contacts != null)
        {
            // An erased contact contributes nothing, so the trimmed session snapshot values stay
            // in place.
            if (await contacts.GetAsync(contactId, ct) is { ErasedAt: null } contact)
            {
                // A value is only set from the contact when it has one. The live
                // record is authoritative once it exists, but replacing a captured
                // name with an empty string would make {{contact.name}} render as
                // nothing where the same reply a moment earlier greeted the visitor.
                if (!string.IsNullOrWhiteSpace(contact.Name)) values["contact.name"] = contact.Name;
                if (!string.IsNullOrWhiteSpace(contact.Email)) values["contact.email"] = contact.Email;
                // contact.phone exists only when the contact has one; there is no session fallback
                // for it.
                if (!string.IsNullOrWhiteSpace(contact.Phone)) values["contact.phone"] = contact.Phone;

                // Attributes fill in names without shadowing the standard ones above:
                // a custom field called "email" must not redefine {{contact.email}}.
                foreach (var (key, value) in await contacts.GetAttributesAsync(contactId, ct))
                {
                    // Attribute keys are namespaced under "contact.", so a key "Plan" becomes
                    // {{contact.plan}}.
                    var name = "contact." + key.ToLowerInvariant();
                    // First writer wins. A standard key that was left unset, such as a blank
                    // phone, can still be filled by an attribute named "phone".
                    if (!values.ContainsKey(name)) values[name] = value;
                }
            }
        }

        return values;
    }

    /// <param name="Unresolved">Placeholders with no value, left verbatim in <paramref name="Text"/>.</param>
    public sealed record Result(string Text, IReadOnlyList<string> Unresolved);
}
