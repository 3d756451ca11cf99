/*
 * Startup guards that throw InvalidOperationException when the JWT signing key or the webhook
 * signing key is unusable. A blank JWT key fails in every environment, and outside production
 * nothing more is checked. In production, a known placeholder key is refused before the
 * 32-character minimum is applied. The webhook key is checked only in production, and only when a
 * notification URL is set.
 */
namespace SelriTo.Web.Auth;

public static class AuthConfigurationGuard
{
    public const string LegacyDefaultJwtSecret = "ZChat-Default-Secret-Key-Change-In-Production-Min32Chars!";
    public const string PlaceholderJwtSecret = "CHANGE-THIS-TO-A-RANDOM-STRING-AT-LEAST-32-CHARACTERS-LONG!";
    public const string DockerDefaultJwtSecret = "ZChat-Docker-Secret-Key-Change-In-Production-Min32Chars!";
    public const string DefaultChatApiKey = "YOUR-DEFAULT-CHAT-API-KEY";

    public static void ValidateJwtSecret(string? secretKey, bool isProduction)
    {
        // Null is treated as empty, so both reach the same missing-key error.
        var secret = secretKey ?? string.Empty;
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException(
                "Jwt:SecretKey is missing. Configure Jwt:SecretKey before starting SelriTo.");
        }

        if (!isProduction)
            return;

        // This runs before the length check because every placeholder constant is longer than 32
        // characters and would otherwise pass.
        if (IsShippedJwtSecret(secret))
        {
            throw new InvalidOperationException(
                "Jwt:SecretKey is still set to a shipped default. Replace it with a real random value " +
                "of at least 32 characters before running in production.");
        }

        if (secret.Length < 32)
        {
            throw new InvalidOperationException(
                $"Jwt:SecretKey is too short ({secret.Length} chars). Use at least 32 characters of high-entropy randomness.");
        }
    }

    public static void ValidateWebhookSigningKey(string? chatApiKey, string? webhookUrl, bool isProduction)
    {
        // A blank or whitespace URL skips every check, so even an empty key is accepted then.
        if (!isProduction || string.IsNullOrWhiteSpace(webhookUrl))
            return;

        var key = chatApiKey ?? string.Empty;
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException(
                "ChatApiKey is missing while ChatApiNotificationUrl is configured. Set a unique high-entropy key before running in production.");
        }

        // Unlike the JWT check, only the exact default and a "CHANGE-THIS" substring count as
        // placeholders here.
        if (string.Equals(key, DefaultChatApiKey, StringComparison.Ordinal) ||
            key.Contains("CHANGE-THIS", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "ChatApiKey is still set to a shipped placeholder. Replace it before enabling production webhook notifications.");
        }

        if (key.Length < 32)
        {
            throw new InvalidOperationException(
                $"ChatApiKey is too short ({key.Length} chars). Use at least 32 characters of high-entropy randomness for webhook signing.");
        }
    }

    /// <summary>
    /// Besides exact matches, a key containing either marker in any letter case counts as shipped,
    /// so a custom key ending in "change-in-production" is refused.
    /// </summary>
    private static bool IsShippedJwtSecret(string secretKey)
        => string.Equals(secretKey, LegacyDefaultJwtSecret, StringComparison.Ordinal)
            || string.Equals(secretKey, PlaceholderJwtSecret, StringComparison.Ordinal)
            || string.Equals(secretKey, DockerDefaultJwtSecret, StringComparison.Ordinal)
            || secretKey.Contains("CHANGE-THIS", StringComparison.OrdinalIgnoreCase)
            || secretKey.Contains("Change-In-Production", StringComparison.OrdinalIgnoreCase);
}
