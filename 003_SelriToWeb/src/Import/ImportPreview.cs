namespace SelriTo.Web.Import;

/// <summary>
/// Result of dry-running a Chatwoot import. Nothing here is persisted.
/// </summary>
public sealed class ImportPreview
{
    /// <summary>
    /// Left unset, this can be null when no name is assigned.
    /// </summary>
    public string SourceName { get; set; }
    /// <summary>"zip" or "postgres".</summary>
    public string Source { get; set; } = string.Empty;

    public int Contacts { get; set; }
    public int Conversations { get; set; }
    /// <summary>Null for the direct-database path, which doesn't fetch per-conversation message rows.</summary>
    public int? Messages { get; set; }
    public int Labels { get; set; }
    public int CannedResponses { get; set; }
    /// <summary>Rows the target DB already has (skipped, not re-imported).</summary>
    public int AlreadyImported { get; set; }

    /// <summary>
    /// Holds a sample of the problems found, so its length can be smaller than ProblemCount.
    /// </summary>
    public List<ImportProblem> Problems { get; set; } = new();

    /// <summary>
    /// Total number of problems found, which can exceed the number of entries in Problems.
    /// </summary>
    public int ProblemCount { get; set; }

    public List<string> Notes { get; set; } = new();
}
