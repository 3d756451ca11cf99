using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Web.Util;

/// <summary>
/// A short, one-way tag of a stored password hash: tokens carry it (the <c>pv</c> claim, an access
/// token's binding), so a password change invalidates them without storing the hash itself.
/// </summary>
public static class PasswordFingerprint
{
    public static string Of(string? passwordHash)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(passwordHash ?? ""))).Substring(0, 16);

    public static bool Matches(string? fingerprint, string? passwordHash)
        => fingerprint != null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(fingerprint), Encoding.ASCII.GetBytes(Of(passwordHash)));
}
