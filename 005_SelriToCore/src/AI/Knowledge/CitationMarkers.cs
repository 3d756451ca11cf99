using System.Text.RegularExpressions;

namespace SelriTo.Core.AI.Knowledge;

/// <summary>
/// The numbered source markers a grounded reply carries ("[1]", "[1, 3]", "[^2]", "[Source 2]",
/// "【1】") and echoed "[Source: …]" labels: removed from the text the visitor sees, the numbers kept.
/// </summary>
public static class CitationMarkers
{
    private static readonly Regex Marker = new(
        @"[ \t]*[\[【]\s*(?:(?:sources?|snippets?|refs?|references?)\s*:?\s*)?\^?(\d{1,3}(?:\s*(?:,|;|&|and)\s*\^?\d{1,3})*)\s*[\]】](?!\()",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SourceLabel = new(@"[ \t]*\[Source:[^\]\n]{1,300}\]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The reply without markers, and the distinct cited numbers in order of first use, only those
    /// from 1 to <paramref name="count"/> (other numbers are removed but not returned).
    /// </summary>
    public static (string Content, IReadOnlyList<int> Numbers) Extract(string? reply, int count)
    {
        if (string.IsNullOrEmpty(reply)) return ("", []);
        var numbers = new List<int>();
        var content = Marker.Replace(reply, m =>
        {
            foreach (Match n in Regex.Matches(m.Groups[1].Value, @"\d+"))
                if (int.TryParse(n.Value, out var k) && k >= 1 && k <= count && !numbers.Contains(k))
                    numbers.Add(k);
            return "";
        });
        content = SourceLabel.Replace(content, "");
        return (content, numbers);
    }
}
