namespace SelriTo.Web.Import;

/// <summary>The source could not be reached or answered other than we expected. The message is for the person, because it is what they will read in the job when it goes wrong.</summary>
public sealed class ImportSourceException : Exception
{
    /// <summary>Wraps a readable reason.</summary>
    public ImportSourceException(string message) : base(message) { }
}
