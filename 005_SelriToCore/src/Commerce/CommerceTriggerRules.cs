using System.Text.RegularExpressions;
using SelriTo.Core.Domain;

namespace SelriTo.Core.Commerce;

/// <summary>
/// Shop triggers: what a valid trigger is, which triggers are due for a visitor's tracked
/// behaviour, and the message with its code.
/// </summary>
public static class CommerceTriggerRules
{
    public static readonly IReadOnlyList<string> Conditions = new[] { "cart_abandoned", "cart_value_above", "viewed_product", "returning_open_cart" };
    public static readonly IReadOnlyList<string> DiscountModes = new[] { "none", "static", "list" };
    public const string CodePlaceholder = "{code}";

    private static readonly Regex CodeShape = new("^[A-Za-z0-9_-]{3,40}$", RegexOptions.CultureInvariant);

    /// <summary>The moment of one evaluation: the clock, and what the widget reported with its poll.</summary>
    public sealed record Situation(DateTime Now, bool ExitIntent, bool VisitStart);

    /// <summary>The triggers due now, most important first, and when to check again for one still waiting on its delay.</summary>
    public sealed record Evaluation(IReadOnlyList<CommerceTrigger> Due, int? CheckInSeconds);

    /// <summary>Checks a trigger whose fields are already trimmed and defaulted; returns the error, or null.</summary>
    public static string? Validate(CommerceTrigger t)
    {
        if (t.Name.Length is 0 or > 120) return "Name is required (up to 120 characters).";
        if (!Conditions.Contains(t.Condition)) return $"condition must be one of: {string.Join(", ", Conditions)}.";
        if (t.Condition == "cart_value_above" && t.CartValueAbove is not > 0) return "Give the cart value the trigger waits for.";
        if (t.CartValueAbove is < 0 or > 100_000_000m) return "The cart value must be between 0 and 100,000,000.";
        if (t.Currency is not null && (t.Currency.Length != 3 || !t.Currency.All(char.IsAsciiLetterUpper)))
            return "Currency must be a three-letter code such as EUR.";
        if (t.DelaySeconds is < 0 or > 86_400) return "The delay must be 0 to 1440 minutes.";
        if (t.ProductMatch?.Length > 200) return "The product match must be 200 characters or fewer.";
        if (t.Message.Length is 0 or > 1000) return "Message is required (up to 1000 characters).";
        if (t.SenderName?.Length > 50) return "The sender name must be 50 characters or fewer.";
        if (!DiscountModes.Contains(t.DiscountMode)) return $"discountMode must be one of: {string.Join(", ", DiscountModes)}.";
        if (t.DiscountMode == "static" && (t.StaticCode is null || !CodeShape.IsMatch(t.StaticCode)))
            return "The code must be 3 to 40 letters, digits, '-' or '_'.";
        if (t.DiscountMode != "none" && !t.Message.Contains(CodePlaceholder, StringComparison.Ordinal))
            return $"Write {CodePlaceholder} in the message where the discount code goes.";
        if (t.Department?.Length > 120) return "The department name is too long.";
        if (t.MinHoursBetween is < 0 or > 720) return "The gap between messages must be 0 to 720 hours.";
        return null;
    }

    /// <summary>The codes in pasted text (one per line, or separated by commas, semicolons or spaces), and the entries that are no code.</summary>
    public static (List<string> Codes, List<string> Invalid) ParseCodes(string? text)
    {
        var codes = new List<string>();
        var invalid = new List<string>();
        foreach (var entry in (text ?? "").Split(new[] { '\n', '\r', ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!CodeShape.IsMatch(entry)) invalid.Add(entry.Length <= 40 ? entry : entry[..40] + "...");
            else if (!codes.Contains(entry, StringComparer.Ordinal)) codes.Add(entry);
        }
        return (codes, invalid);
    }

    /// <summary>The message with the code in place of {code}.</summary>
    public static string Compose(string message, string? code)
        => message.Replace(CodePlaceholder, code ?? "", StringComparison.Ordinal).Trim();

    /// <summary>
    /// Which enabled triggers the visitor's behaviour meets now. Only what happened after the
    /// visitor's last order counts, and a trigger shown within its gap is not due again.
    /// </summary>
    public static Evaluation Evaluate(IReadOnlyList<CommerceTrigger> triggers, IReadOnlyList<TrackedEvent> events,
        IReadOnlyDictionary<int, DateTime> lastShown, Situation situation)
    {
        var now = situation.Now;
        var lastOrder = events.Where(e => e.Name == "order_completed").Select(e => (DateTime?)e.OccurredAt).Max();
        var since = events.Where(e => lastOrder is null || e.OccurredAt > lastOrder).OrderBy(e => e.OccurredAt).ToList();
        var cart = CartState.From(since) is { Open: true } open ? open : null;
        var lastView = since.LastOrDefault(e => e.Name == "product_viewed");

        var due = new List<(int Rank, CommerceTrigger Trigger)>();
        double? wait = null;
        foreach (var t in triggers)
        {
            if (!t.Enabled) continue;
            if (lastShown.TryGetValue(t.TriggerId, out var shown) && shown >= now.AddHours(-Math.Clamp(t.MinHoursBetween, 0, 720)))
                continue;
            var idle = cart is null ? 0 : (now - cart.UpdatedAt).TotalSeconds;
            switch (t.Condition)
            {
                case "returning_open_cart" when cart is not null && situation.VisitStart && idle >= t.DelaySeconds:
                    due.Add((0, t));
                    break;
                case "cart_abandoned" when cart is not null:
                    if ((t.OnExitIntent && situation.ExitIntent) || idle >= t.DelaySeconds) due.Add((1, t));
                    else wait = Math.Min(wait ?? double.MaxValue, t.DelaySeconds - idle);
                    break;
                case "cart_value_above" when cart?.Total is { } total && total > t.CartValueAbove
                        && (t.Currency is null || cart.Currency is null || string.Equals(t.Currency, cart.Currency, StringComparison.OrdinalIgnoreCase)):
                    due.Add((2, t));
                    break;
                case "viewed_product" when lastView is not null && ProductMatches(t.ProductMatch, lastView):
                    due.Add((3, t));
                    break;
            }
        }
        return new Evaluation(
            due.OrderBy(d => d.Rank).ThenBy(d => d.Trigger.TriggerId).Select(d => d.Trigger).ToList(),
            wait is { } w ? (int)Math.Clamp(Math.Ceiling(w), 5, 3600) : null);
    }

    /// <summary>An empty match is any product; otherwise the product id, or a word of its name or category.</summary>
    private static bool ProductMatches(string? match, TrackedEvent view)
    {
        if (string.IsNullOrWhiteSpace(match)) return true;
        var m = match.Trim();
        return string.Equals(view.ProductId, m, StringComparison.OrdinalIgnoreCase)
            || view.ProductName?.Contains(m, StringComparison.OrdinalIgnoreCase) == true
            || view.Category?.Contains(m, StringComparison.OrdinalIgnoreCase) == true;
    }
}
