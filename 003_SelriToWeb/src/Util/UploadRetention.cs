namespace SelriTo.Web.Util;

/// <summary>
/// Pure selection of expired upload files, kept free of the file system so the
/// retention rule is testable without running the sweeper. The caller enumerates
/// candidates and deletes what this returns.
///
/// The cutoff is inclusive: a file whose last write is exactly maxAge old counts
/// as expired.
/// </summary>
public static class UploadRetention
{
    public readonly record struct FileEntry(string Path, DateTime LastWriteUtc);

    public static IReadOnlyList<string> SelectExpired(
        IEnumerable<FileEntry> files, TimeSpan maxAge, DateTime nowUtc)
    {
        if (files == null) throw new ArgumentNullException(nameof(files));
        // A zero or negative age selects nothing rather than every file.
        if (maxAge <= TimeSpan.Zero) return Array.Empty<string>();

        var cutoff = nowUtc - maxAge;
        var expired = new List<string>();
        // Paths are returned in input order, and duplicates are kept as given.
        foreach (var f in files)
        {
            // With a 7-day maxAge, a file written exactly 7 days before nowUtc equals the cutoff
            // and is included.
            if (f.LastWriteUtc <= cutoff) expired.Add(f.Path);
        }
        return expired;
    }
}
