namespace SelriTo.Web.Util;

/// <summary>The verdicts a visitor can give on a bot conversation from the widget.</summary>
public static class BotFeedback
{
    public const string Helpful = "helpful";
    public const string NotHelpful = "not_helpful";
    /// <summary>The conversation needed a person.</summary>
    public const string Human = "human";

    /// <summary>Exact, case-sensitive match against one of the verdicts above.</summary>
    public static bool IsValid(string? kind) => kind is Helpful or NotHelpful or Human;
}
