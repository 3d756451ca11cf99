namespace SelriTo.Web.Util;

/// <summary>
/// Verifies that an uploaded file's bytes actually look like the content type the
/// uploader claims. The MIME type comes from the client, so trusting it alone lets
/// any file masquerade as an image, PDF or audio clip.
/// </summary>
public static class ContentSniffer
{
    /// <summary>True when the leading bytes are consistent with the claimed content type.</summary>
    public static bool MatchesMagicBytes(string contentType, ReadOnlySpan<byte> head)
    {
        // text/plain is checked before the length guard, so a text file of one to three bytes can
        // still pass.
        if (string.Equals(contentType, "text/plain", StringComparison.OrdinalIgnoreCase))
        {
            return LooksLikeText(head);
        }

        // Four bytes is the minimum for every other type. The longer signatures check their own
        // length on top of this.
        if (head.Length < 4)
        {
            return false;
        }

        // Each type is matched only on a few leading bytes, so a file that starts correctly but is
        // damaged later still passes.
        return contentType.ToLowerInvariant() switch
        {
            "image/png" => head.Length >= 8
                                && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47
                                && head[4] == 0x0D && head[5] == 0x0A && head[6] == 0x1A && head[7] == 0x0A,

            "image/jpeg" => head.Length >= 3
                                 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF,

            "image/gif" => head.Length >= 6
                                && head[0] == 0x47 && head[1] == 0x49 && head[2] == 0x46 && head[3] == 0x38
                                && (head[4] == 0x37 || head[4] == 0x39) && head[5] == 0x61,

            "image/webp" => head.Length >= 12
                                 && head[0] == 0x52 && head[1] == 0x49 && head[2] == 0x46 && head[3] == 0x46
                                 && head[8] == 0x57 && head[9] == 0x45 && head[10] == 0x42 && head[11] == 0x50,

            "application/pdf" => head.Length >= 5
                                && head[0] == 0x25 && head[1] == 0x50 && head[2] == 0x44 && head[3] == 0x46 && head[4] == 0x2D,

            // Ogg — Opus (.opus) and Ogg Vorbis (.ogg) both live here.
            "audio/ogg" => head[0] == 0x4F && head[1] == 0x67 && head[2] == 0x67 && head[3] == 0x53,

            // MP3: either an ID3 tag or a raw MPEG audio frame sync (11 set bits).
            "audio/mpeg" => (head[0] == 0x49 && head[1] == 0x44 && head[2] == 0x33)
                                || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0 && (head[1] & 0x06) != 0),

            // WAV: "RIFF"...."WAVE".
            "audio/wav" => head.Length >= 12
                                && head[0] == 0x52 && head[1] == 0x49 && head[2] == 0x46 && head[3] == 0x46
                                && head[8] == 0x57 && head[9] == 0x41 && head[10] == 0x56 && head[11] == 0x45,

            // WebM audio/video: the EBML magic. Chrome/Firefox MediaRecorder output is WebM.
            "audio/webm" or "video/webm" =>
                head[0] == 0x1A && head[1] == 0x45 && head[2] == 0xDF && head[3] == 0xA3,

            // MP4: bytes 4-7 are the first box type, "ftyp".
            "audio/mp4" or "video/mp4" => head.Length >= 8
                                                              && head[4] == 0x66 && head[5] == 0x74 && head[6] == 0x79 && head[7] == 0x70,

            _ => false,
        };
    }

    /// <summary>
    /// Identifies a supported attachment content type from the leading bytes alone.
    /// Returns null when the bytes match nothing we accept.
    /// </summary>
    public static string? Sniff(ReadOnlySpan<byte> head)
    {
        // The order matters. WAV and WebP both begin with "RIFF", but each also checks bytes 8 to
        // 11, so they cannot be confused.
        foreach (var contentType in new[]
                 {
                     "image/png", "image/jpeg", "image/gif", "image/webp",
                     "application/pdf", "audio/ogg", "audio/wav", "video/webm", "audio/mpeg",
                 })
        {
            if (MatchesMagicBytes(contentType, head))
            {
                return contentType;
            }
        }

        // Only bytes 8 to 10 being "M4A" marks audio. Every other brand, or a header shorter than
        // 11 bytes, is taken as video.
        if (MatchesMagicBytes("video/mp4", head))
        {
            return head.Length < 11 || head[8] != 0x4D || head[9] != 0x34 || head[10] != 0x41
                ? "video/mp4"
                : "audio/mp4";
        }

        return null;
    }

    /// <summary>
    /// True when the bytes look like human-readable text: non-empty, free of NUL and
    /// of control characters other than tab, line feed and carriage return; bytes at
    /// or above 0x80 are taken as UTF-8. Used for the text/plain exemption, which
    /// would otherwise let any content type claim to be text.
    /// </summary>
    private static bool LooksLikeText(ReadOnlySpan<byte> head)
    {
        if (head.Length == 0)
        {
            return false;
        }

        var suspicious = 0;

        foreach (var b in head)
        {
            if (b == 0x00)
            {
                return false;                       // NUL never appears in text
            }

            var allowedControl = b is 0x09 or 0x0A or 0x0D;
            var ascii = b is >= 0x20 and <= 0x7E;
            // A byte at or above 0x80 is accepted without checking that it forms a valid UTF-8
            // sequence.
            var utf8 = b >= 0x80;                   // UTF-8 continuation or lead byte

            if (!allowedControl && !ascii && !utf8)
            {
                suspicious++;
            }
        }

        // Any control byte we don't allow is an octet stream wearing a text costume.
        return suspicious == 0;
    }
}
