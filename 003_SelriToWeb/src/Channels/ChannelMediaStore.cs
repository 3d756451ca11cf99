using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SelriTo.Web.Util;

namespace SelriTo.Web.Channels;

/// <summary>A file kept in the chat attachment store, with the signed link it is served under.</summary>
public sealed record StoredAttachment(string FilePath, string FileName, string ContentType, string RelativeUrl);

/// <summary>
/// Files agents send and files customers send over a channel. They share the chat attachment
/// store (App_Data/uploads/chat: the data file, its ".token" and ".name" sidecars), so every file
/// is served by the same signed download route, /api/v1/attachments/chat/{id}/{token}/{name}.
/// </summary>
public sealed partial class ChannelMediaStore
{
    private const string RoutePrefix = "/api/v1/attachments/chat/";
    private readonly string _root;

    public ChannelMediaStore(IWebHostEnvironment environment) =>
        _root = Path.Combine(environment.ContentRootPath, "App_Data", "uploads", "chat");

    /// <summary>The size limit of a file of this type.</summary>
    public static long MaxUploadBytes(string? contentType) => AttachmentTypes.MaxBytes(contentType);

    /// <summary>
    /// Stores a file whose declared type (or, failing that, whose leading bytes) is an allowed
    /// type and whose contents match it. Returns the stored file, or null and the reason.
    /// </summary>
    public async Task<(StoredAttachment? Stored, string? Reason)> SaveAsync(
        byte[] bytes, string? contentType, string? fileName, CancellationToken ct)
    {
        if (bytes.Length == 0) return (null, "the file is empty");
        var head = bytes.AsSpan(0, Math.Min(16, bytes.Length));
        var type = AttachmentTypes.Canonical(contentType) ?? ContentSniffer.Sniff(head);
        if (type is null) return (null, "that file type is not allowed");
        if (bytes.Length > MaxUploadBytes(type)) return (null, "it is larger than " + AttachmentTypes.MaxLabel(type));
        if (!ContentSniffer.MatchesMagicBytes(type, head)) return (null, "its contents do not match its type");

        var name = AttachmentFileName.Sanitize(string.IsNullOrWhiteSpace(fileName) ? "file" + AttachmentTypes.ExtensionFor(type) : fileName);
        var extension = AttachmentTypes.SafeExtension(type, Path.GetExtension(name)) ?? AttachmentTypes.ExtensionFor(type);
        var id = Guid.NewGuid().ToString("N");
        var token = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, id + extension);
        await File.WriteAllBytesAsync(path, bytes, ct);
        await File.WriteAllTextAsync(Path.Combine(_root, id + ".token"), token, ct);
        await File.WriteAllTextAsync(Path.Combine(_root, id + ".name"), name, ct);
        return (new StoredAttachment(path, name, type, $"{RoutePrefix}{id}/{token}/{Uri.EscapeDataString(name)}"), null);
    }

    /// <summary>
    /// The stored file a signed link (relative or absolute) points at; null when the link is not
    /// one of ours, its token is wrong or the file is gone.
    /// </summary>
    public StoredAttachment? Resolve(string? link)
    {
        var match = link is null ? null : LinkPattern().Match(link);
        if (match is not { Success: true }) return null;
        var id = match.Groups["id"].Value.ToLowerInvariant();
        var tokenPath = Path.Combine(_root, id + ".token");
        if (!File.Exists(tokenPath)) return null;
        var expected = File.ReadAllText(tokenPath).Trim().ToLowerInvariant();
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected),
                Encoding.ASCII.GetBytes(match.Groups["token"].Value.ToLowerInvariant())))
            return null;
        var data = Directory.EnumerateFiles(_root, id + ".*")
            .FirstOrDefault(p => Path.GetExtension(p) is not (".token" or ".name"));
        if (data is null) return null;
        var namePath = Path.Combine(_root, id + ".name");
        var name = File.Exists(namePath) ? File.ReadAllText(namePath).Trim() : Path.GetFileName(data);
        return new StoredAttachment(data, name, AttachmentTypes.ContentTypeForExtension(Path.GetExtension(data)),
            $"{RoutePrefix}{id}/{match.Groups["token"].Value}/{Uri.EscapeDataString(name)}");
    }

    /// <summary>The link to a stored file as message HTML.</summary>
    public static string AnchorHtml(StoredAttachment attachment) =>
        $"<a href=\"{WebUtility.HtmlEncode(attachment.RelativeUrl)}\" target=\"_blank\" rel=\"noopener\">{WebUtility.HtmlEncode(attachment.FileName)}</a>";

    /// <summary>
    /// Deletes every stored file the given message texts link to, with its sidecars. Returns how
    /// many files were removed.
    /// </summary>
    public int DeleteLinkedFrom(IEnumerable<string?> contents)
    {
        var deleted = 0;
        foreach (var content in contents)
        foreach (var link in ConversationAttachments.Find(content, null))
        {
            if (Resolve(link.RelativeUrl) is not { } stored) continue;
            var id = Path.GetFileNameWithoutExtension(stored.FilePath);
            try
            {
                File.Delete(stored.FilePath);
                File.Delete(Path.Combine(_root, id + ".token"));
                File.Delete(Path.Combine(_root, id + ".name"));
                deleted++;
            }
            catch (IOException) { }
        }
        return deleted;
    }

    [GeneratedRegex(@"/api/v1/attachments/chat/(?<id>[0-9a-fA-F]{32})/(?<token>[0-9a-fA-F]{32})(?:/|$)", RegexOptions.CultureInvariant)]
    private static partial Regex LinkPattern();
}
