namespace SelriTo.Core.AI;

/// <summary>
/// Heuristics over visitor messages and bot replies: is this a real question, and did the reply
/// actually answer it. They decide which turns are filed as knowledge gaps.
/// </summary>
public static class BotAnswerClassifier
{
    private static readonly string[] QuestionStarts =
    [
        "how", "what", "whats", "when", "where", "why", "who", "which", "can", "could", "do", "does",
        "did", "is", "are", "was", "will", "would", "should", "may", "have", "has", "any",
    ];

    private static readonly string[] NeedPhrases =
    [
        "how to", "i need", "i want", "i'd like", "i would like", "looking for", "can't", "cannot", "can not",
        "unable to", "not working", "doesn't work", "does not work", "won't", "problem", "issue", "error",
        "help with", "tell me", "explain", "wondering", "is it possible", "i have a question",
    ];

    private static readonly string[] DeclinePhrases =
    [
        "i don't know", "i do not know", "i'm not sure", "i am not sure", "i couldn't find", "i could not find",
        "i can't find", "i cannot find", "unable to find", "i wasn't able", "i was not able", "i'm unable",
        "i am unable", "i'm not able", "i am not able", "no information", "don't have any information",
        "do not have any information", "don't have information", "do not have information", "don't have that information",
        "do not have that information", "don't have details", "do not have details", "don't have specific",
        "do not have specific", "doesn't mention", "does not mention", "don't mention", "do not mention",
        "isn't mentioned", "is not mentioned", "not covered", "doesn't cover", "does not cover", "don't cover",
        "do not cover", "can't answer", "cannot answer", "can not answer", "can't help with that",
        "cannot help with that", "not in the reference", "not in my knowledge", "beyond my knowledge",
        "outside my knowledge", "don't have access", "do not have access",
    ];

    /// <summary>True when the visitor's text asks something or states a need, not just a greeting or thanks.</summary>
    public static bool LooksLikeQuestion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var lower = Simplify(text);
        var words = lower.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()))
            .Where(w => w.Length > 0)
            .ToList();
        if (words.Count == 0) return false;

        if (lower.IndexOfAny(['?', '？', '¿']) >= 0)
            return words.Count >= 2 || words[0].Length >= 4;
        if (words.Count < 3) return false;
        return QuestionStarts.Contains(words[0]) || NeedPhrases.Any(lower.Contains);
    }

    /// <summary>True when a bot reply is empty or declines ("I couldn't find…", "I'm not sure…").</summary>
    public static bool LooksUnanswered(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return true;
        var lower = Simplify(reply);
        return DeclinePhrases.Any(lower.Contains);
    }

    private static string Simplify(string text)
        => text.Trim().ToLowerInvariant().Replace('\u2019', '\'').Replace('\u2018', '\'');
}
