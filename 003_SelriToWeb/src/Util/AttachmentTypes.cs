namespace SelriTo.Web.Util;

/// <summary>
/// The single source of truth for what a visitor or agent may attach to
/// a chat: the file type, where it may be used, which extensions are
/// acceptable for it, and the size cap — all of it per-type, because one
/// blanket cap is wrong in both directions.
///
/// Extensions are part of the allow-list so that a file is always stored
/// under an extension that belongs to its declared type. Storing
/// `report.html` under "application/pdf" is how an authenticated upload
/// becomes a visitor-facing XSS on the product's own origin.
/// </summary>
public static class AttachmentTypes
{
    /// <summary>Ceiling for images, documents and anything without a more specific cap.</summary>
    public const long DocumentMaxBytes = 10 * 1024 * 1024;

    /// <summary>Ceiling for audio attachments such as voice notes.</summary>
    public const long AudioMaxBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Per-type video ceiling. A hard blocking cap, never a speed judgement.
    /// </summary>
    public const long VideoMaxBytes = 25 * 1024 * 1024;

    /// <summary>
    /// The largest of the per-type caps. A request can be bounded by this before its type is known,
    /// then checked against MaxBytes.
    /// </summary>
    public const long MaxAnyBytes = VideoMaxBytes;

    public static readonly IReadOnlyList<FileType> All =
    [
        new("image/png", Kind.Image, [".png"]),
        new("image/jpeg", Kind.Image, [".jpg", ".jpeg"]),
        new("image/gif", Kind.Image, [".gif"]),
        new("image/webp", Kind.Image, [".webp"]),
        new("application/pdf", Kind.Document, [".pdf"]),
        new("text/plain", Kind.Document, [".txt"]),
        new("audio/mpeg", Kind.Audio, [".mp3"]),
        new("audio/ogg", Kind.Audio, [".ogg", ".oga", ".opus"]),
        new("audio/wav", Kind.Audio, [".wav"]),
        new("audio/webm", Kind.Audio, [".weba"]),
        new("audio/mp4", Kind.Audio, [".m4a"]),
        new("video/mp4", Kind.Video, [".mp4"]),
        new("video/webm", Kind.Video, [".webm"]),
    ];

    /// <summary>
    /// Widely-sent variants, normalized to the canonical entry, so that
    /// e.g. `audio/mp3` is accepted and handled as `audio/mpeg`.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["audio/mp3"] = "audio/mpeg",
        ["audio/x-wav"] = "audio/wav",
        ["audio/wave"] = "audio/wav",
        ["audio/vnd.wave"] = "audio/wav",
        ["audio/x-m4a"] = "audio/mp4",
        ["audio/opus"] = "audio/ogg",
        ["image/jpg"] = "image/jpeg",
    };

    /// <summary>
    /// Keys come from All, so a content type listed twice there makes ToDictionary throw when the
    /// type first loads. Aliases must point at a key present here.
    /// </summary>
    private static readonly Dictionary<string, FileType> ByType = All.ToDictionary(t => t.ContentType, StringComparer.OrdinalIgnoreCase);

    public enum Kind
    {
        Image,
        Document,
        Audio,
        Video,
    }

    public sealed record FileType(string ContentType, Kind Kind, string[] Extensions);

    /// <summary>The canonical content type, or null when not allowed. Aliases
    /// map to their canonical ContentType, so "audio/mp3" is accepted but
    /// announced (stored, delivered) as "audio/mpeg".</summary>
    public static string? Canonical(string? contentType)
    {
        // Only the media type before any parameters counts, trimmed and lower-cased, so
        // "Audio/MP3; codecs=x" resolves through the alias "audio/mp3" to "audio/mpeg". Null or
        // empty input matches nothing and yields null.
        var ct = (contentType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
        if (Aliases.TryGetValue(ct, out var canonical)) ct = canonical;
        return ByType.ContainsKey(ct) ? ct : null;
    }

    public static bool IsAllowed(string? contentType) => Canonical(contentType) is not null;

    public static FileType? Get(string? contentType)
        => Canonical(contentType) is { } ct ? ByType[ct] : null;

    /// <summary>
    /// An unknown or disallowed type yields a null Kind and falls to the document cap, so callers
    /// should check IsAllowed first rather than read a cap as approval.
    /// </summary>
    public static long MaxBytes(string? contentType) => Get(contentType)?.Kind switch
    {
        Kind.Audio => AudioMaxBytes,
        Kind.Video => VideoMaxBytes,
        _ => DocumentMaxBytes,
    };

    /// <summary>
    /// Whole megabytes by integer division: 16 * 1024 * 1024 gives "16 MB". The caps are exact
    /// multiples, so nothing is lost.
    /// </summary>
    public static string MaxLabel(string? contentType)
        => $"{MaxBytes(contentType) / (1024 * 1024)} MB";

    /// <summary>
    /// The extension a file of this type is stored under, always from its
    /// own allow-list: a mismatched (type, extension) pair is refused, and a
    /// missing extension falls back to the type's first one.
    /// webm is dual-type (video vs audio), decided by which content type
    /// was declared.
    /// </summary>
    public static string? SafeExtension(string? contentType, string? extension)
    {
        var type = Get(contentType);
        if (type is null) return null;
        // The extension is compared with its leading dot; "png" without the dot is refused, not
        // repaired.
        var ext = (extension ?? string.Empty).ToLowerInvariant();
        // Extensions[0] is the stored default, so every entry in All must list at least one
        // extension, and the preferred one first.
        if (ext.Length == 0) return type.Extensions[0];
        // Lets an audio/webm file keep ".webm" although its own list names only ".weba". Downloads
        // then rebuild it as video/webm through ContentTypeForExtension.
        if (ext == ".webm" && type.ContentType == "audio/webm") return ".webm";
        return type.Extensions.Contains(ext) ? ext : null;
    }

    /// <summary>The stored file's own extension for this type — used when a
    /// content type is assigned without naming a file, so the two can
    /// never disagree.</summary>
    public static string ExtensionFor(string? contentType) => Get(contentType)?.Extensions[0] ?? ".bin";

    /// <summary>Rebuilds a content type from a stored file extension (the
    /// download path); unknown extensions are served as opaque bytes.</summary>
    public static string ContentTypeForExtension(string? extension)
    {
        var ext = (extension ?? string.Empty).ToLowerInvariant();
        // ".webm" is shared by audio and video, so a download always announces video.
        if (ext == ".webm") return "video/webm";
        // The first entry listing the extension wins, so order in All matters if an extension ever
        // appears twice.
        return All.FirstOrDefault(t => t.Extensions.Contains(ext))?.ContentType
            ?? "application/octet-stream";
    }

    public static bool IsMedia(string? contentType)
    {
        var kind = Get(contentType)?.Kind;
        return kind is Kind.Audio or Kind.Video;
    }
}
