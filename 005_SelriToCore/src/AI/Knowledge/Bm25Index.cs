namespace SelriTo.Core.AI.Knowledge;

/// <summary>
/// An Okapi BM25 keyword index over tokenised documents. Document positions are the positions
/// of the list it was built from.
/// </summary>
public sealed class Bm25Index
{
    private readonly Dictionary<string, List<(int Doc, int Tf)>> _postings = new(StringComparer.Ordinal);
    private readonly int[] _lengths;
    private readonly double _avgLength;
    private readonly double _k1;
    private readonly double _b;

    public Bm25Index(IReadOnlyList<IReadOnlyList<string>> documents, double k1 = 1.2, double b = 0.75)
    {
        _k1 = k1;
        _b = b;
        _lengths = new int[documents.Count];
        for (var d = 0; d < documents.Count; d++)
        {
            var tokens = documents[d];
            _lengths[d] = tokens.Count;
            foreach (var group in tokens.GroupBy(t => t, StringComparer.Ordinal))
            {
                if (!_postings.TryGetValue(group.Key, out var list)) _postings[group.Key] = list = [];
                list.Add((d, group.Count()));
            }
        }
        _avgLength = _lengths.Length == 0 ? 0 : _lengths.Average();
    }

    /// <summary>Number of indexed documents.</summary>
    public int Count => _lengths.Length;

    /// <summary>The BM25 score of every document for the query terms (0 where none matches); each distinct term counts once.</summary>
    public double[] Score(IReadOnlyList<string> queryTokens)
    {
        var scores = new double[_lengths.Length];
        if (scores.Length == 0) return scores;
        var n = scores.Length;
        foreach (var term in queryTokens.Distinct(StringComparer.Ordinal))
        {
            if (!_postings.TryGetValue(term, out var postings)) continue;
            var df = postings.Count;
            // Lucene's non-negative IDF: a term in every document still counts a little.
            var idf = Math.Log(1 + (n - df + 0.5) / (df + 0.5));
            foreach (var (doc, tf) in postings)
            {
                var norm = _avgLength > 0 ? 1 - _b + _b * _lengths[doc] / _avgLength : 1;
                scores[doc] += idf * tf * (_k1 + 1) / (tf + _k1 * norm);
            }
        }
        return scores;
    }
}
