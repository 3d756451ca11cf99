namespace SelriTo.Core.AI;

/// <summary>The feature codes AI usage is attributed to (AiUsageDaily.Feature).</summary>
public static class AiFeatures
{
    public const string Bot = "bot";
    public const string CopilotCompose = "copilot_compose";
    public const string CopilotSummarize = "copilot_summarize";
    public const string Translate = "translate";
    public const string DetectLanguage = "detect_language";
    public const string FaqGeneration = "faq_generation";
    public const string ContentGapDraft = "content_gap_draft";
    public const string Other = "other";

    /// <summary>The column length of AiUsageDaily.Feature.</summary>
    public const int MaxLength = 40;

    /// <summary>
    /// A storable feature code: lower case, letters/digits/underscore (other separators become
    /// "_"), at most 40 characters; blank becomes "other".
    /// </summary>
    public static string Normalize(string? feature)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in (feature ?? "").Trim().ToLowerInvariant())
        {
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9')) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
            if (sb.Length >= MaxLength) break;
        }
        var code = sb.ToString().Trim('_');
        return code.Length == 0 ? Other : code;
    }
}
