using SelriTo.Core.Domain;

namespace SelriTo.Web.Util;

/// <summary>
/// Decides whether a stored proactive chat rule applies to the current visitor.
///
/// Pure by design: SelectTrigger pulls the rules, the visit count and the URL out of
/// HttpContext, and those reads have side effects and are awkward to stage in a unit
/// test. Everything the decision actually depends on is a parameter here, which is
/// what makes the behaviour below checkable without a host.
/// </summary>
public static class TriggerMatch
{
    /// <summary>
    /// Everything a rule can test. <paramref name="Language"/> is the caller's primary
    /// language only, so match material stays off the widget script URL.
    /// </summary>
    public readonly record struct VisitorContext(string Url, string Referrer, string Language, int VisitCount);

    /// <summary>
    /// True when every condition the rule actually sets is satisfied. A blank field
    /// never constrains anything, so a rule that sets only a Target Type continues to
    /// fire for all visitors exactly as it did before these were filters.
    /// </summary>
    public static bool Applies(ChatTrigger? trigger, VisitorContext context)
    {
        // A null or disabled rule never applies, whatever else it sets.
        if (trigger == null || !trigger.Enabled) return false;

        // Every check must pass; the order only decides which failure short-circuits first.
        if (!ContainsMatch(trigger.UrlMatch, context.Url)) return false;
        if (!ContainsMatch(trigger.ReferrerMatch, context.Referrer)) return false;
        if (!LanguageMatches(trigger.LanguageMatch, context.Language)) return false;

        // 0 and 1 both mean "no minimum". A new visitor's first view is recorded
        // before the trigger is selected, so a rule asking for repeat visitors has
        // to be satisfiable on that same count.
        if (trigger.MinVisitCount > 1 && context.VisitCount < trigger.MinVisitCount) return false;

        return true;
    }

    /// <summary>
    /// The candidate set narrowed to the rules that apply, in stored order, so the
    /// caller can still do <c>First()</c> without either side re-deriving the rules.
    /// </summary>
    public static IEnumerable<ChatTrigger> Filter(IEnumerable<ChatTrigger> triggers, VisitorContext context)
        => triggers.Where(t => Applies(t, context));

    /// <summary>
    /// Case-insensitive "contains". A blank rule is a match (no constraint), and a
    /// missing value cannot contain a required non-blank fragment.
    /// </summary>
    static bool ContainsMatch(string? required, string? actual)
    {
        if (string.IsNullOrWhiteSpace(required)) return true;
        // Only the rule side is trimmed; the visitor's URL or referrer is searched as given.
        return !string.IsNullOrEmpty(actual)
            && actual.Contains(required.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Language is an exact comparison, but on the primary subtag only: a rule written
    /// as <c>en</c> applies to <c>en-GB</c>, and one written as <c>en-GB</c> applies to
    /// any <c>en</c>, because neither is more specific about what the visitor reads.
    /// </summary>
    static bool LanguageMatches(string? required, string? actual)
    {
        if (string.IsNullOrWhiteSpace(required)) return true;
        if (string.IsNullOrWhiteSpace(actual)) return false;

        // Both sides are reduced to the primary subtag, so "en-GB" and "en_US" compare equal.
        return Primary(actual).Equals(Primary(required), StringComparison.OrdinalIgnoreCase);
    }

    // Accept both tag separators: HTTP uses a hyphen (en-GB) while most JS locale APIs
    // normalise to an underscore (en_GB). Either form of the UI default then survives
    // the round trip instead of silently never matching.
    static string Primary(string language)
    {
        var trimmed = language.Trim();
        var split = trimmed.IndexOfAny(['-', '_']);
        // A separator at position 0 leaves the whole trimmed tag, so "-en" is compared as "-en".
        return split <= 0 ? trimmed : trimmed[..split];
    }
}
