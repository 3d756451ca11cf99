using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Core.AI.Knowledge;

/// <summary>Text handling shared by knowledge ingestion and retrieval: normalising, chunking, tokenising, hashing.</summary>
public static class KnowledgeText
{
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "and", "or", "but", "if", "then", "else", "of", "to", "in", "on", "at", "by", "for",
        "with", "about", "from", "into", "over", "as", "is", "are", "was", "were", "be", "been", "being", "am",
        "do", "does", "did", "doing", "have", "has", "had", "having", "i", "me", "my", "we", "our", "us", "you",
        "your", "he", "him", "his", "she", "her", "it", "its", "they", "them", "their", "this", "that", "these",
        "those", "there", "here", "what", "which", "who", "whom", "whose", "when", "where", "why", "how", "can",
        "could", "would", "should", "will", "shall", "may", "might", "must", "not", "no", "so", "too", "very",
        "just", "than", "also", "any", "some", "all", "each", "please", "hi", "hello", "thanks", "thank", "don",
        "doesn", "didn", "isn", "aren", "wasn", "im", "ive", "get", "got", "let", "like",
    };

    /// <summary>
    /// Plain reference text: line breaks unified, invisible and control characters removed, runs of
    /// spaces collapsed, lines trimmed, at most one blank line between paragraphs.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        var blankLines = 0;
        var line = new StringBuilder();

        void EndLine()
        {
            var l = line.ToString().Trim();
            line.Clear();
            if (l.Length == 0)
            {
                blankLines++;
                return;
            }
            if (sb.Length > 0) sb.Append(blankLines > 0 ? "\n\n" : "\n");
            sb.Append(l);
            blankLines = 0;
        }

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                case '\r':
                    if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                    EndLine();
                    break;
                case '\n' or '\u2028' or '\u2029' or '\u0085':
                    EndLine();
                    break;
                case '\u00AD' or '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF':
                    break;
                default:
                    if (char.IsWhiteSpace(c))
                    {
                        if (line.Length > 0 && line[^1] != ' ') line.Append(' ');
                    }
                    else if (!char.IsControl(c)) line.Append(c);
                    break;
            }
        }
        EndLine();
        return sb.ToString();
    }

    /// <summary>
    /// Splits text into pieces of at most <paramref name="size"/> characters, breaking at a
    /// paragraph, sentence, line or word where possible, each piece repeating about
    /// <paramref name="overlap"/> characters of the one before so no statement is cut in two.
    /// </summary>
    public static IEnumerable<string> Chunk(string? text, int size, int overlap)
    {
        var t = Normalize(text);
        if (t.Length == 0) yield break;
        size = Math.Max(50, size);
        overlap = Math.Clamp(overlap, 0, size / 3);
        if (t.Length <= size)
        {
            yield return t;
            yield break;
        }

        var pos = 0;
        while (pos < t.Length)
        {
            var end = Math.Min(pos + size, t.Length);
            if (end < t.Length) end = BreakPoint(t, pos + size / 2, end);
            var piece = t[pos..end].Trim();
            if (piece.Length > 0) yield return piece;
            if (end >= t.Length) yield break;

            // Start the next piece a little before this one ended: at the first sentence start in
            // that stretch, else at a word start.
            var from = end - overlap;
            var next = SentenceStart(t, from, end);
            if (next < 0)
            {
                next = from;
                while (next < end && !char.IsWhiteSpace(t[next])) next++;
                while (next < end && char.IsWhiteSpace(t[next])) next++;
            }
            pos = next > pos && next < end ? next : end;
        }
    }

    private static int SentenceStart(string t, int from, int end)
    {
        for (var i = Math.Max(from, 1); i < end - 1; i++)
            if (t[i - 1] is '.' or '!' or '?' or '。' or '！' or '？' && char.IsWhiteSpace(t[i]))
            {
                var j = i;
                while (j < end && char.IsWhiteSpace(t[j])) j++;
                return j < end ? j : -1;
            }
        return -1;
    }

    // The best place in (min, max] to end a piece: after a paragraph, a sentence, a line, a space.
    private static int BreakPoint(string t, int min, int max)
    {
        var window = t[min..max];
        var para = window.LastIndexOf("\n\n", StringComparison.Ordinal);
        if (para > 0) return min + para;
        for (var i = window.Length - 1; i > 0; i--)
            if (window[i - 1] is '.' or '!' or '?' or '。' or '！' or '？' && char.IsWhiteSpace(window[i]))
                return min + i;
        var nl = window.LastIndexOf('\n');
        if (nl > 0) return min + nl;
        var sp = window.LastIndexOf(' ');
        if (sp > 0) return min + sp;
        // No break at all: avoid splitting a surrogate pair.
        return char.IsHighSurrogate(t[max - 1]) ? max - 1 : max;
    }

    /// <summary>
    /// Search terms of a text: lower-cased words and numbers, stop words dropped, simple English
    /// plurals folded ("licenses" → "license"); CJK characters count one by one.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string? text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(text)) return tokens;
        var word = new StringBuilder();

        void Flush()
        {
            if (word.Length == 0) return;
            var w = word.ToString();
            word.Clear();
            var digits = w.All(char.IsDigit);
            if (!digits && (w.Length < 2 || StopWords.Contains(w))) return;
            tokens.Add(digits ? w : Stem(w));
        }

        foreach (var ch in text)
        {
            if (IsCjk(ch))
            {
                Flush();
                tokens.Add(ch.ToString());
            }
            else if (char.IsLetterOrDigit(ch)) word.Append(char.ToLowerInvariant(ch));
            else Flush();
        }
        Flush();
        return tokens;
    }

    /// <summary>Lower-case hex SHA-256 of the UTF-8 text (64 characters).</summary>
    public static string Hash(string? text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLowerInvariant();

    private static string Stem(string w)
    {
        if (w.Length > 4 && w.EndsWith("ies", StringComparison.Ordinal)) return w[..^3] + "y";
        if (w.Length > 4 && (w.EndsWith("sses", StringComparison.Ordinal) || w.EndsWith("xes", StringComparison.Ordinal)
            || w.EndsWith("ches", StringComparison.Ordinal) || w.EndsWith("shes", StringComparison.Ordinal)))
            return w[..^2];
        if (w.Length > 3 && w[^1] == 's' && w[^2] is not ('s' or 'u' or 'i')) return w[..^1];
        return w;
    }

    private static bool IsCjk(char c)
        => c is (>= '\u3040' and <= '\u30FF') or (>= '\u3400' and <= '\u4DBF') or (>= '\u4E00' and <= '\u9FFF')
            or (>= '\uAC00' and <= '\uD7AF') or (>= '\uF900' and <= '\uFAFF');
}
