namespace SelriTo.Web.Util;

/// <summary>
/// Pure normalization for widget end-chat satisfaction feedback. Kept static
/// and I/O-free so the rating bounds and comment cap are directly testable.
/// </summary>
public static class WidgetFeedback
{
    /// <summary>
    /// Bounds are inclusive: 1 and 5 are accepted, while 0 (the skipped value) and 6 become null.
    /// </summary>
    public const int MinRating = 1;
    public const int MaxRating = 5;
    public const int MaxCommentLength = 1000;

    /// <summary>
    /// Returns the rating when it is within 1..5; otherwise null, which means
    /// the widget submitted no rating (the visitor skipped it).
    /// </summary>
    public static int? NormalizeRating(int rating)
        => rating is >= MinRating and <= MaxRating ? rating : null;

    /// <summary>
    /// Trims the comment, collapses empty/whitespace to null and caps the
    /// length so an oversized payload cannot bloat the stored transcript.
    /// </summary>
    public static string? NormalizeComment(string? comment)
    {
        // Whitespace-only comments are stored as null rather than as an empty string.
        if (string.IsNullOrWhiteSpace(comment)) return null;
        var trimmed = comment.Trim();
        // Truncates instead of rejecting, so an oversized comment keeps its first 1000 chars after
        // trimming.
        return trimmed.Length <= MaxCommentLength
            ? trimmed
            : trimmed[..MaxCommentLength];
    }
}
