using SelriTo.Infrastructure.AI;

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
    public static bool IsValidName(string? name) => KnowledgeBaseService.IsSafeKnowledgeBaseFileName(name);
}
