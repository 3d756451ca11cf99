/*
 * Holds one shared error text, used when a daily limit is reached.
 */
namespace SelriTo.Web.Services.Ai;

public static class AiCopilotRepositoryErrors
{
    public const string DailyLimit = "daily limit reached";
}
