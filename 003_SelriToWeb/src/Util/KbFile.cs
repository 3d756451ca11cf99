namespace SelriTo.Web.Util;

/// <summary>
/// Names of the flat knowledge-base files in <c>App_Data/kb</c>: the same rule the chatbot's
/// knowledge base reads them by (KnowledgeBaseService), so every file the editor can save is one
/// the bot reads, and no name can reach outside the folder.
/// </summary>
public static class KbFile
{
    /// <summary>Letters, digits, <c>_</c> and <c>-</c> (1 to 80 of them), then <c>.md</c> or
    /// <c>.txt</c> in any case. "setup-guide_2.md" passes; "setup guide.md" and "../x.md" fail.</summary>
    public static bool IsValidName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var dot = name.LastIndexOf('.');
        if (dot <= 0 || dot > 80) return false;
        var ext = name[dot..];
        if (!ext.Equals(".md", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".txt", StringComparison.OrdinalIgnoreCase))
            return false;
        return name[..dot].All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '-');
    }
}
