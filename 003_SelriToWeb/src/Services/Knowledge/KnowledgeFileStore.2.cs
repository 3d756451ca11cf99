using System.Security.Cryptography;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>The raw uploaded/fetched files behind the knowledge base, kept on disk. Every file
/// is written under a random 128-bit name, and only names of that form are ever read or
/// deleted.</summary>
public sealed class KnowledgeFileStore
{
    /// <summary>
    /// Anchored and lowercase-only: exactly 32 hex digits, the output of line 343, plus a known
    /// extension. A path separator or ".." can never match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex StoredName
        = new(@"^[0-9a-f]{32}\.(pdf|docx|txt|md|csv)$");

    public KnowledgeFileStore(string root) => Root = root;

    public string Root { get; }

    /// <summary>Stores <paramref name="bytes"/> under a fresh random name keeping
    /// <paramref name="extension"/> (".pdf" etc). Returns the stored name.</summary>
    public async Task<string> SaveAsync(string extension, byte[] bytes, CancellationToken ct = default)
    {
        var ext = extension.ToLowerInvariant();
        if (!DocumentText.Extensions.Contains(ext))
            throw new ArgumentException("Unsupported file type.", nameof(extension));

        Directory.CreateDirectory(Root);
        // 16 random bytes become 32 lowercase hex chars, so each name matches StoredName and
        // collisions are practically impossible.
        var name = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + ext;
        // Any existing file with that name would be overwritten, which the random name makes
        // vanishingly unlikely.
        await File.WriteAllBytesAsync(Path.Combine(Root, name), bytes, ct);
        return name;
    }

    /// <summary>null when the file is gone (cleaned up, or never written).</summary>
    public async Task<byte[]?> ReadAsync(string storedName, CancellationToken ct = default)
    {
        var path = PathOf(storedName);
        // An invalid name throws an ArgumentException from PathOf; only a valid name whose file is
        // missing returns null.
        return File.Exists(path) ? await File.ReadAllBytesAsync(path, ct) : null;
    }

    public void Delete(string storedName)
    {
        // Delete ignores invalid names instead of throwing, so removing a record whose name is
        // malformed still succeeds.
        if (string.IsNullOrEmpty(storedName) || !StoredName.IsMatch(storedName)) return;
        // File.Delete doesn't throw for a missing file; an IOException from a file in use is
        // swallowed, which leaves the file behind.
        try { File.Delete(PathOf(storedName)); }
        catch (IOException) { }
    }

    private string PathOf(string storedName)
    {
        // The pattern check is the security boundary: separators can't slip through it.
        if (!StoredName.IsMatch(storedName ?? ""))
            throw new ArgumentException("Not a stored knowledge file name.", nameof(storedName));
        return Path.Combine(Root, storedName);
    }
}
