namespace SelriTo.Web.Services;

/// <summary>Delivers a rendered report by email.</summary>
public interface IReportEmailTransport
{
    Task<bool> IsConfiguredAsync(CancellationToken ct);

    /// <summary>
    /// False means the report was not delivered; callers decide whether to retry.
    /// </summary>
    Task<bool> SendAsync(string to, ReportEmailMessage message, CancellationToken ct);
}
