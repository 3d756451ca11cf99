namespace SelriTo.Web.Channels;

/// <summary>
/// A unified, normalized inbound message produced by any channel adapter.
/// 統一的入站訊息格式——所有頻道 adapter 都轉成這個格式，主流程只看這裡。
/// </summary>
/// <param name="ThreadId">系統內穩定的對話串識別，由各 adapter 產生（email 用 hash message id、LINE 用 userId 等）。</param>
/// <param name="ExternalMessageId">該頻道原始訊息 id（字串）。</param>
/// <param name="IdentityValue">用於身分比對的主要識別值——email 格式小寫、手機 E.164。</param>
/// <param name="SenderName">顯示名稱（可為空）。</param>
/// <param name="Text">訊息純文字內容。</param>
/// <param name="Media">附件/媒體（可為空清單）。</param>
/// <param name="Email">原始 email 值（供顯示/回覆），可為空。</param>
/// <param name="Phone">原始電話值（供顯示/回撥），可為空。</param>
/// <param name="Subject">（email 用）郵件主旨。</param>
public sealed record InboundChannelMessage(
    string ThreadId,
    string ExternalMessageId,
    string IdentityValue,
    string SenderName,
    string Text,
    IReadOnlyList<InboundMedia> Media,
    string? Email = null,
    string? Phone = null,
    string? Subject = null,
    /// <summary>
    /// 非 null 表示來信來自郵件標頭宣稱的人（可偽造），尚未被該人證明真的在收件箱——
    /// 不應把它建檔成客戶，也不應寫進 threadmap。
    /// </summary>
    string? UnverifiedSender = null,
    /// <summary>
    /// 這封信的郵件串資訊（Message-ID / In-Reply-To / References / 全部收件人）。
    /// 用來跨信箱把「回信散落到客服私信」的同一串串回 portal 原本的 thread（見 EmailThreading）。
    /// </summary>
    EmailThreadInfo? EmailThread = null);

/// <summary>一封信的郵件串資訊。</summary>
public sealed record EmailThreadInfo(
    /// <summary>這封信自己的 Message-ID（不含尖括號）；之後有人回覆它時會出現在 In-Reply-To / References。</summary>
    string? MessageId,
    /// <summary>可能指向「這封信隸屬的那一串」的 Message-ID 們——In-Reply-To 第一個 + References（由新到舊）。</summary>
    IReadOnlyList<string> Candidates,
    /// <summary>這封信收件人（To + Cc）裡的所有郵件位址，小寫。</summary>
    IReadOnlyList<string> Cc,
    /// <summary>正規化後的主旨（去掉 Re:/Fwd:），用來辨認「移到客服私信的那份副本」。</summary>
    string? SubjectKey);

/// <summary>解析 webhook 的結果：成功 → Messages；不需處理 → Ignored（帶原因）；壞 payload → Error。</summary>
public sealed record InboundParseResult(
    IReadOnlyList<InboundChannelMessage> Messages,
    string? Ignored = null,
    string? Error = null)
{
    /// <summary>
    /// Used when the payload is valid but needs no handling: Messages is an empty array rather than
    /// null, so callers can enumerate it without a check, and only Ignored is set, which keeps this
    /// apart from a failure.
    /// </summary>
    public static InboundParseResult Nothing(string reason) => new(Array.Empty<InboundChannelMessage>(), Ignored: reason);
    /// <summary>
    /// Used for a malformed payload: only Error is set and Messages is empty, so a bad payload
    /// never hands any message on, even one that could have been parsed.
    /// </summary>
    public static InboundParseResult Bad(string error) => new(Array.Empty<InboundChannelMessage>(), Error: error);
}
