using System.Security.Cryptography;

namespace SelriTo.Web.Auth;

/// <summary>
/// Resolves the JWT signing key. When configuration holds no real key (empty, or the sentinel
/// installers wrote), one key is generated on first start and persisted next to the configuration;
/// every later start reads that file, so sessions survive restarts. Rotation is deliberate: delete
/// the file (all sessions end) or pin a key in configuration.
/// </summary>
public static class JwtSigningKey
{
    /// <summary>The value earlier installers wrote meaning "generate one for me on first run".</summary>
    public const string GenerateSentinel = "GENERATE-ON-FIRST-RUN-CHANGE-THIS-ONLY-TO-PIN-A-KEY-YOURSELF";

    /// <summary>The file the generated key lives in, under the config directory.</summary>
    public const string KeyFileName = "jwt-signing-key";

    /// <summary>
    /// 48 bytes is 64 base64 characters, which passes the 32-character checks.
    /// </summary>
    private const int KeyBytes = 48; // base64 of this is 64 chars, above the 32-char floor

    /// <summary>True for "no real key": empty, whitespace, or the installers' sentinel.</summary>
    public static bool IsSentinel(string? configuredKey)
        => string.IsNullOrWhiteSpace(configuredKey)
           || string.Equals(configuredKey.Trim(), GenerateSentinel, StringComparison.Ordinal);

    /// <summary>
    /// The key to sign with: the configured value when a real one is given, otherwise a
    /// key from <paramref name="appDataPath"/> (created and persisted on first use, and
    /// replaced when the stored one is shorter than 32 characters).
    /// </summary>
    public static string Resolve(string? configuredKey, string appDataPath)
    {
        // A pinned key is returned as configured, untrimmed and unchecked for length.
        if (!IsSentinel(configuredKey))
            return configuredKey!;

        Directory.CreateDirectory(appDataPath);
        var keyPath = Path.Combine(appDataPath, KeyFileName);
        if (File.Exists(keyPath))
        {
            var existing = File.ReadAllText(keyPath).Trim();
            // A stored key shorter than 32 characters after trimming is replaced, which ends
            // existing sessions.
            if (existing.Length >= 32)
                return existing;
        }

        var generated = Convert.ToBase64String(RandomNumberGenerator.GetBytes(KeyBytes));
        // The file is overwritten; if two processes start together, each may write its own key and
        // the last write wins.
        File.WriteAllText(keyPath, generated);
        return generated;
    }
}
