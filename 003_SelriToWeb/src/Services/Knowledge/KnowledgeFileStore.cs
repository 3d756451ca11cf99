using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>
/// Where uploaded knowledge documents are kept, as plain files under a root folder.
///
/// Names are generated here, never taken from the upload — a browser-supplied name is a path-
/// traversal vector and a locale minefield.
/// </summary>
public sealed class KnowledgeFileStore
{
    /// <summary>Exactly the names this store generates, nothing else to traverse with.</summary>
    private static readonly Regex StoredName = new(@"^[0-9a-f]{32}\.(pdf|docx|txt|md|csv)$");

    public KnowledgeFileStore(string root) => Root = root;

    public string Root { get; }

    /// <summary>Keeps an upload and returns the stored name for <see cref="SelriTo.Core.Domain.KnowledgeSource.StoredFile"/>.
    /// Only extensions <see cref="DocumentText"/> understands are kept.</summary>
    public async Task<string> SaveAsync(string extension, byte[] bytes, CancellationToken ct = default)
    {
        // Lowercasing lets ".PDF" pass both the Extensions check and the lowercase-only StoredName
        // pattern. The two lists must stay in step, or a saved file could never be read back.
        var ext = extension.ToLowerInvariant();
        if (!DocumentText.Extensions.Contains(ext)) throw new ArgumentException("Unsupported file type.", nameof(extension));
        Directory.CreateDirectory(Root);

        // 16 random bytes give 32 hex characters, lowercased to match StoredName. The extension
        // already carries its dot, so the name ends in ".pdf", ".docx" and so on.
        var name = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + ext;
        await File.WriteAllBytesAsync(Path.Combine(Root, name), bytes, ct);
        return name;
    }

    /// <summary>The original bytes, or <c>null</c> when the file is gone — the caller reports
    /// it.</summary>
    public async Task<byte[]?> ReadAsync(string storedName, CancellationToken ct = default)
    {
        var path = PathOf(storedName);
        return File.Exists(path) ? await File.ReadAllBytesAsync(path, ct) : null;
    }

    /// <summary>Best-effort: a file that is already gone is the right end state too.</summary>
    public void Delete(string storedName)
    {
        // Unlike PathOf, this returns quietly on a name the store could not have made. File.Delete
        // does not throw for a missing file.
        if (string.IsNullOrEmpty(storedName) || !StoredName.IsMatch(storedName)) return;
        try { File.Delete(PathOf(storedName)); } catch (IOException) { }
    }

    /// <summary>The path for a stored name — but only for a name this store could have
    /// generated, so a tampered column can never escape the folder.</summary>
    private string PathOf(string storedName)
    {
        if (!StoredName.IsMatch(storedName ?? "")) throw new ArgumentException("Not a stored knowledge file name.", nameof(storedName));
        return Path.Combine(Root, storedName);
    }
}
