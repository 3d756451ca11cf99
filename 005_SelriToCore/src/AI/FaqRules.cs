using System.Text.RegularExpressions;
using SelriTo.Core.AI.Knowledge;

namespace SelriTo.Core.AI;

/// <summary>
/// Removes personal data from text before it reaches a model or a stored proposal: e-mail
/// addresses, card and account numbers, phone numbers, IP addresses and the known names given.
/// </summary>
public static class PiiScrubber
{
    private static readonly Regex Email = new(@"[\p{L}\p{N}._%+-]+@[\p{L}\p{N}-]+(?:\.[\p{L}\p{N}-]+)+", RegexOptions.CultureInvariant);
    private static readonly Regex Iban = new(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]){11,30}\b", RegexOptions.CultureInvariant);
    private static readonly Regex Card = new(@"\b\d(?:[ -]?\d){12,18}\b", RegexOptions.CultureInvariant);
    private static readonly Regex Ip = new(@"\b\d{1,3}(?:\.\d{1,3}){3}\b", RegexOptions.CultureInvariant);
    // With a country prefix from 7 digits, without one from 9, so dates and short numbers stay.
    private static readonly Regex Phone = new(
        @"(?<![\w+])(?:(?:\+|00)\d(?:[ ()./-]{0,2}\d){6,14}|\(?\d(?:[ ()./-]{0,2}\d){8,14})(?![\w])", RegexOptions.CultureInvariant);

    public static string Scrub(string? text, IEnumerable<string?>? names = null)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var result = Email.Replace(text, "[email]");
        result = Iban.Replace(result, "[account]");
        result = Card.Replace(result, "[card]");
        result = Ip.Replace(result, "[ip]");
        result = Phone.Replace(result, "[phone]");
        if (names is null) return result;

        // Whole names first, then their parts ("Jane Doe" → "Jane", "Doe"), longest first so a
        // part never cuts into a longer name.
        var terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            var n = name?.Trim();
            if (string.IsNullOrEmpty(n) || n.Contains('@')) continue;
            if (n.Length >= 2 && n.Any(char.IsLetter)) terms.Add(n);
            foreach (var part in n.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (part.Length >= 3 && part.All(char.IsLetter)) terms.Add(part);
        }
        foreach (var term in terms.OrderByDescending(t => t.Length))
            result = Regex.Replace(result, @"(?<![\p{L}\p{N}])" + Regex.Escape(term) + @"(?![\p{L}\p{N}])", "[name]",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return result;
    }
}

/// <summary>Tells whether a proposed FAQ question is already covered by an existing title.</summary>
public static class FaqDeduplicator
{
    /// <summary>Share of distinct search terms two questions must have in common to be one question.</summary>
    public const double Threshold = 0.8;

    /// <summary>The index of the first existing title that asks the same question, or -1.</summary>
    public static int FindDuplicate(string? question, IReadOnlyList<string> existing)
    {
        var normalized = Simplify(question);
        if (normalized.Length == 0) return -1;
        var terms = Terms(question);
        for (var i = 0; i < existing.Count; i++)
        {
            if (Simplify(existing[i]) == normalized) return i;
            if (terms.Count > 0 && Similarity.Jaccard(terms, Terms(existing[i])) >= Threshold) return i;
        }
        return -1;
    }

    internal static HashSet<string> Terms(string? text) => KnowledgeText.Tokenize(text).ToHashSet(StringComparer.Ordinal);

    private static string Simplify(string? text)
        => string.Join(' ', (text ?? "").ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Trim('?', '!', '.', ' ');
}

/// <summary>A question to cluster: its id, text and when it was asked.</summary>
public sealed record ClusterInput(int Id, string Question, DateTime AskedAt);

/// <summary>
/// A theme of similar questions: its label (the most often asked wording), how many, a few
/// examples, every member id and the latest time one was asked.
/// </summary>
public sealed record QuestionCluster(string Label, int Count, IReadOnlyList<string> Examples, IReadOnlyList<int> Ids,
    DateTime LastAskedAt);

/// <summary>Groups similar questions (shared search terms) into themes, largest first.</summary>
public static class QuestionClusterer
{
    /// <param name="threshold">Jaccard similarity of search terms (0–1) at which a question joins a theme.</param>
    /// <param name="maxExamples">Distinct example wordings kept per theme.</param>
    /// <param name="maxClusters">Themes returned.</param>
    public static IReadOnlyList<QuestionCluster> Cluster(IEnumerable<ClusterInput> inputs, double threshold,
        int maxExamples, int maxClusters)
    {
        var groups = new List<(HashSet<string> Terms, string Key, List<ClusterInput> Members)>();
        // Newest first, so each theme's seed (the one others are compared with) is a recent wording.
        foreach (var input in inputs.Where(i => !string.IsNullOrWhiteSpace(i.Question)).OrderByDescending(i => i.AskedAt))
        {
            var terms = FaqDeduplicator.Terms(input.Question);
            var key = input.Question.Trim().ToLowerInvariant();
            var best = -1;
            var bestScore = 0.0;
            for (var g = 0; g < groups.Count; g++)
            {
                var score = terms.Count == 0 || groups[g].Terms.Count == 0
                    ? (groups[g].Key == key ? 1 : 0)
                    : Similarity.Jaccard(terms, groups[g].Terms);
                if (score >= threshold && score > bestScore) { best = g; bestScore = score; }
            }
            if (best < 0) groups.Add((terms, key, [input]));
            else groups[best].Members.Add(input);
        }

        return groups
            .Select(g =>
            {
                var wordings = g.Members.GroupBy(m => m.Question.Trim(), StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(w => w.Count()).ThenByDescending(w => w.Max(m => m.AskedAt)).ToList();
                return new QuestionCluster(wordings[0].Key, g.Members.Count,
                    wordings.Select(w => w.Key).Take(Math.Max(0, maxExamples)).ToList(),
                    g.Members.Select(m => m.Id).ToList(), g.Members.Max(m => m.AskedAt));
            })
            .OrderByDescending(c => c.Count).ThenByDescending(c => c.LastAskedAt)
            .Take(Math.Max(0, maxClusters))
            .ToList();
    }
}

internal static class Similarity
{
    public static double Jaccard(HashSet<string> a, HashSet<string> b)
    {
        if (a.Count == 0 || b.Count == 0) return 0;
        var shared = a.Count(b.Contains);
        return (double)shared / (a.Count + b.Count - shared);
    }
}
