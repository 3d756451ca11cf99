using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Web.Util;

/// <summary>
/// Stored passwords: <c>PBKDF2-SHA256:&lt;iterations&gt;:&lt;salt base64&gt;:&lt;hash base64&gt;</c> (the format of the
/// seed hashes in <see cref="SeedCredentials"/>). Any other stored value is a legacy plain password; it
/// still verifies, and <see cref="NeedsUpgrade"/> tells sign-in to rewrite it.
/// </summary>
public static class PasswordHashing
{
    private const string Scheme = "PBKDF2-SHA256";
    private const int Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return $"{Scheme}:{Iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
    }

    public static bool VerifyPassword(string? password, string? stored)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(stored)) return false;
        if (!TryParse(stored, out var iterations, out var salt, out var expected))
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(stored));
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>True for a legacy value or a hash with fewer iterations than hashes are made with now.</summary>
    public static bool NeedsUpgrade(string? stored)
        => !TryParse(stored, out var iterations, out _, out _) || iterations < Iterations;

    private static bool TryParse(string? stored, out int iterations, out byte[] salt, out byte[] hash)
    {
        iterations = 0; salt = hash = Array.Empty<byte>();
        var parts = stored?.Split(':');
        if (parts is not { Length: 4 } || parts[0] != Scheme || !int.TryParse(parts[1], out iterations) || iterations <= 0)
            return false;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            hash = Convert.FromBase64String(parts[3]);
            return hash.Length > 0;
        }
        catch (FormatException) { return false; }
    }
}
