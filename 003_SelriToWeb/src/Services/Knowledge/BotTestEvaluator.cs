using System.Globalization;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>The verdict on one bench answer and, when it failed, why.</summary>
public sealed record BotTestOutcome(bool Passed, IReadOnlyList<string> Failures);

/// <summary>
/// Judges a bot answer against a test case's expectations: the facts it must state (one per
/// line; <c>a|b</c> means either), a required citation, or a handoff instead of an answer.
/// Facts match as text in the answer, ignoring case, accents and spacing.
/// </summary>
public static class BotTestEvaluator
{
    /// <summary>The facts of a case, one per line, alternatives trimmed and joined by "|",
    /// without blank lines or repeats.</summary>
    public static IReadOnlyList<string> ParseFacts(string? text) =>
        (text ?? "").Split('\n')
            .Select(line => string.Join("|", line.Split('|').Select(Squash).Where(a => a.Length > 0)))
            .Where(fact => fact.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>A case expecting a handoff passes when the bot handed off, whatever the facts
    /// say. Any other case fails on a handoff, on each fact the answer lacks, and on a missing
    /// citation when one is required.</summary>
    public static BotTestOutcome Evaluate(string? expectedFacts, bool expectHandoff, bool requireCitation,
        string? answer, bool handedOff, int citationCount)
    {
        var failures = new List<string>();
        if (expectHandoff)
        {
            if (!handedOff) failures.Add("Expected a handoff to a person, but the bot answered.");
            return new BotTestOutcome(failures.Count == 0, failures);
        }
        if (handedOff) failures.Add("Handed off instead of answering.");
        var text = Squash(answer);
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        foreach (var fact in ParseFacts(expectedFacts))
        {
            if (!fact.Split('|').Any(alt => compare.IndexOf(text, alt, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0))
                failures.Add("Missing: " + fact);
        }
        if (requireCitation && citationCount == 0) failures.Add("No source was cited.");
        return new BotTestOutcome(failures.Count == 0, failures);
    }

    private static string Squash(string? s) => string.Join(' ', (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
