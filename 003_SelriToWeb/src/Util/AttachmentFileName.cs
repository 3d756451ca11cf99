using System.Text;

namespace SelriTo.Web.Util;

/// <summary>One attachment a message links to: its id, its signed path on this server and its file name.</summary>
public sealed record ConversationAttachmentLink(string Id, string RelativeUrl, string Name);

/// <summary>
/// A file name fit to store, show and send back in Content-Disposition: no folders, no control or
/// reserved characters, at most <see cref="MaxLength"/> characters with its extension kept.
/// </summary>
public static class AttachmentFileName
{
    public const int MaxLength = 120;

    public static string Sanitize(string? fileName)
    {
        var name = (fileName ?? "").Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(char.IsControl(c) || c is '<' or '>' or ':' or '"' or '|' or '?' or '*' || char.IsWhiteSpace(c) ? ' ' : c);
        name = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '.');
        if (name.Length > MaxLength)
        {
            var ext = Path.GetExtension(name);
            if (ext.Length > 16) ext = "";
            name = name[..(MaxLength - ext.Length)].TrimEnd(' ', '.') + ext;
        }
        return name.Length == 0 ? "file" : name;
    }
}
