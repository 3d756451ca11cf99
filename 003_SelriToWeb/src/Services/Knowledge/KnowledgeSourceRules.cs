/*
 * Caps and valid schedule names for knowledge sources; ingestion clamps crawl pages and depth to
 * the first two.
 */
namespace SelriTo.Web.Services.Knowledge;

public static class KnowledgeSourceRules
{
    public const int MaxPagesLimit = 500;
    public const int MaxDepthLimit = 10;
    public const int MaxSources = 200;
    public const int MaxSnippetChars = 50000;

    public static bool IsSchedule(string? s) => s is "manual" or "daily" or "weekly";
}
