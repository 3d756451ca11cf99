namespace SelriTo.Web.Channels;

/// <summary>送到頻道的單一附件——從系統內上傳的檔案轉成各頻道能理解的格式。</summary>
/// <param name="FilePath">絕對路徑——email 直接當附件帶、LINE 用來判斷圖片 MIME。</param>
/// <param name="FileName">檔名（給 email 顯示用）。</param>
/// <param name="ContentType">MIME。</param>
/// <param name="PublicUrl">相對公開網址（LINE 把它補成絕對再丟給 LINE 拉）。</param>
public sealed record OutboundAttachment(string FilePath, string FileName, string ContentType, string PublicUrl);
