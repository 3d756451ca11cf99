namespace SelriTo.Core.AI.Knowledge;

/// <summary>One ranked document: its position, fused score in [0, 1] and raw cosine when it had one.</summary>
public readonly record struct HybridHit(int Index, double Score, double? Semantic);

/// <summary>
/// Fuses keyword (BM25) and semantic (cosine) relevance. Both are scaled by their best value
/// (so each lies in [0, 1]); a document with a vector scores <c>0.65·semantic + 0.35·keyword</c>,
/// one without ranks on keywords alone. A document must share a term with the query, or be semantically close
/// (cosine ≥ 0.5) on its own; the weak tail below a fifth of the best score is dropped, so an
/// unrelated question retrieves nothing.
/// </summary>
public static class HybridRanker
{
    public const double SemanticWeight = 0.65;
    public const double MinSemanticOnly = 0.5;
    public const double MinRelativeScore = 0.2;

    public static IReadOnlyList<HybridHit> Rank(double[] keyword, double?[]? semantic, int topK)
    {
        if (topK <= 0 || keyword.Length == 0) return [];
        var best = keyword.Max();
        var bestCos = semantic?.Where(c => c is > 0).Select(c => c!.Value).DefaultIfEmpty(0).Max() ?? 0;
        var candidates = new List<HybridHit>();
        for (var i = 0; i < keyword.Length; i++)
        {
            var kw = best > 0 ? keyword[i] / best : 0;
            var cos = semantic is not null && i < semantic.Length ? semantic[i] : null;
            if (cos is double c)
            {
                if (keyword[i] <= 0 && c < MinSemanticOnly) continue;
                var sem = bestCos > 0 ? Math.Max(0, c) / bestCos : 0;
                candidates.Add(new HybridHit(i, SemanticWeight * sem + (1 - SemanticWeight) * kw, c));
            }
            else if (keyword[i] > 0)
                candidates.Add(new HybridHit(i, kw, null));
        }
        if (candidates.Count == 0) return [];

        var top = candidates.Max(h => h.Score);
        return candidates
            .Where(h => h.Score > 0 && h.Score >= top * MinRelativeScore)
            .OrderByDescending(h => h.Score)
            .ThenBy(h => h.Index)
            .Take(topK)
            .ToList();
    }
}
