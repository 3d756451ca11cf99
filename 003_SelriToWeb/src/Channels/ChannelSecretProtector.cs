using System.Buffers.Text;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace SelriTo.Web.Channels;

/// <summary>
/// Encrypts the secrets kept in the database (channel credentials, integration keys, the widget
/// signing key) with ASP.NET Core Data Protection. The protected form is base64url text.
/// </summary>
public sealed class ChannelSecretProtector
{
    private readonly IDataProtector _protector;

    public ChannelSecretProtector(IDataProtectionProvider provider) =>
        _protector = provider.CreateProtector("SelriTo.Channels.Secrets.v1");

    public string Protect(string value) => _protector.Protect(value);

    /// <summary>The clear value; null when nothing is stored or it no longer decrypts (a lost key, a damaged row).</summary>
    public string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        try { return _protector.Unprotect(stored); }
        catch (CryptographicException) { return null; }
        catch (FormatException) { return null; }
    }

    /// <summary>A random token of <paramref name="bytes"/> bytes as base64url text.</summary>
    public static string NewToken(int bytes) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));
}
