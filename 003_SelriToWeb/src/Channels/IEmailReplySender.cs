namespace SelriTo.Web.Channels;

/// <summary>Sends an HTML email reply over the configured outbound mail transport.</summary>
public interface IEmailReplySender
{
    /// <summary>
    /// Callers check this before sending, so an unconfigured transport skips cleanly instead of
    /// failing.
    /// </summary>
    Task<bool> IsConfiguredAsync(CancellationToken ct);

    /// <summary>
    /// False reports a failed send; replyTo and headers are optional per message.
    /// </summary>
    Task<bool> SendHtmlAsync(
        string to, string subject, string html, CancellationToken ct,
        string? replyTo = null, IReadOnlyDictionary<string, string>? headers = null);
}
