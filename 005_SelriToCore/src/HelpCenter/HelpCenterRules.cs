using System.Text;

namespace SelriTo.Core.HelpCenter;

/// <summary>Rules of the help center shared by the server and the dashboard.</summary>
public static partial class HelpCenterRules
{
    private const int MaxSearchTerms = 8;

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "are", "as", "at", "be", "by", "can", "do", "for", "from", "how", "i", "in", "is",
        "it", "my", "of", "on", "or", "the", "to", "what", "with", "you",
    };

    /// <summary>
    /// The lower-cased words of a search text, without punctuation, stop-words and repeats,
    /// at most eight. An empty list means there is nothing to search for.
    /// </summary>
    public static IReadOnlyList<string> SearchTerms(string? text)
    {
        var terms = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return terms;
        var word = new StringBuilder();
        void Flush()
        {
            if (word.Length == 0) return;
            var w = word.ToString();
            word.Clear();
            if (!StopWords.Contains(w) && !terms.Contains(w) && terms.Count < MaxSearchTerms) terms.Add(w);
        }
        foreach (var ch in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) word.Append(ch);
            else Flush();
        }
        Flush();
        return terms;
    }
}
