namespace SelriTo.Web.Util;

/// <summary>
/// Pure policy for the widget's pre-chat chatbot triage. It contains no I/O so
/// the limits and availability rules are directly testable.
/// </summary>
public static class WidgetChatbot
{
    /// <summary>Longest accepted widget visitor identifier.</summary>
    public const int MaxVisitorIdLength = 100;

    /// <summary>Longest accepted visitor chat message sent to the model.</summary>
    public const int MaxMessageLength = 2000;

    /// <summary>
    /// Default ceiling on chatbot turns for one widget visitor.
    /// Caps spend, blunts prompt-injection abuse and long abusive sessions.
    /// </summary>
    public const int DefaultMaxTurnsPerVisitor = 20;

    /// <summary>
    /// Validates one chatbot turn. Returns false with a stable client-facing
    /// error message so malformed input is rejected identically everywhere.
    /// </summary>
    public static bool TryValidateTurn(string? visitorId, string? message, out string error)
    {
        // Checks run in order and the first failure wins, so a request missing both fields reports
        // visitorId.
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(visitorId))
        {
            error = "visitorId is required";
            return false;
        }
        // Length is measured in UTF-16 chars, so text outside the BMP counts two per character.
        if (visitorId.Length > MaxVisitorIdLength)
        {
            error = "visitorId is too long";
            return false;
        }
        if (string.IsNullOrWhiteSpace(message))
        {
            error = "message is required";
            return false;
        }
        if (message.Length > MaxMessageLength)
        {
            // The limit is built into the text so the client-facing message stays in step with the
            // constant.
            error = $"message is too long. Maximum is {MaxMessageLength} characters.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Resolves the configured per-visitor budget; an unset or non-positive
    /// value falls back to <see cref="DefaultMaxTurnsPerVisitor"/>.
    /// </summary>
    public static int ResolveTurnBudget(int configured)
        => configured > 0 ? configured : DefaultMaxTurnsPerVisitor;

    /// <summary>
    /// True when the visitor has used their whole chatbot budget.
    /// </summary>
    public static bool IsBudgetExhausted(int turnsUsed, int configuredBudget)
        => turnsUsed >= ResolveTurnBudget(configuredBudget);

    /// <summary>
    /// The widget bot is available only when the chatbot and the widget are both
    /// enabled, a usable AI service was resolved and the licence allows AI.
    /// </summary>
    public static bool IsWidgetBotAvailable(bool chatbotEnabled, bool widgetEnabled, bool serviceResolved)
        => IsWidgetBotAvailable(chatbotEnabled, widgetEnabled, serviceResolved, licenceAllowsAi: true);

    /// <summary>
    /// Every flag must be true; any single false disables the bot.
    /// </summary>
    public static bool IsWidgetBotAvailable(
        bool chatbotEnabled,
        bool widgetEnabled,
        bool serviceResolved,
        bool licenceAllowsAi)
        => chatbotEnabled && widgetEnabled && serviceResolved && licenceAllowsAi;
}
