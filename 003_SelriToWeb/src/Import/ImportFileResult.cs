namespace SelriTo.Web.Import;

/// <summary>
/// A mapped import file plus the bookkeeping the commit needs: the exporter's stable identity and
/// the display name captured at parse time (so the confirm page and flash show the name of the
/// file the admin saw, not whatever arrives with the commit POST - the file has been reselected
/// by then and its filename is attacker-supplied).
/// </summary>
public sealed class ImportFileResult
{
    public string Source { get; init; } = string.Empty;
    public string SourceKey { get; init; } = string.Empty;
    /// <summary>
    /// "Import" is shown when no source name was captured.
    /// </summary>
    public string SourceName { get; init; } = "Import";
    public ImportBatch Batch { get; init; } = new();

    /// <summary>Set when Batch is meaningless: the file had top-level problems and parsed to nothing at all.</summary>
    public string? Error { get; init; }

    /// <summary>
    /// A failed result keeps the default empty Batch, and Error marks that Batch as meaningless.
    /// </summary>
    public static ImportFileResult Fail(string error) => new() { Error = error };
}
