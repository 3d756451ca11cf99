using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SelriTo.Web.Auth.Sso;

/// <summary>
/// The identity provider's signing certificates, stored as base64 of the DER bytes (no PEM armour,
/// no line breaks).
/// </summary>
public static class SamlCertificates
{
    /// <summary>A stored certificate as an X509 object for signature checks.</summary>
    public static X509Certificate2 Load(string base64Der) =>
        X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64Der));

    /// <summary>
    /// A pasted certificate (PEM, or bare base64 with or without line breaks) as base64 DER, or
    /// null when it is not a readable X.509 certificate.
    /// </summary>
    public static string? ToBase64Der(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var text = raw.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "");
        var compact = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        try
        {
            using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(compact));
            return Convert.ToBase64String(cert.RawData);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>What the admin sees of a certificate: subject, issuer, validity and thumbprint.</summary>
    public static object Describe(string base64Der)
    {
        try
        {
            using var cert = Load(base64Der);
            return new
            {
                subject = cert.Subject,
                issuer = cert.Issuer,
                notBefore = cert.NotBefore.ToUniversalTime(),
                notAfter = cert.NotAfter.ToUniversalTime(),
                expired = cert.NotAfter.ToUniversalTime() < DateTime.UtcNow,
                thumbprint = cert.GetCertHashString(HashAlgorithmName.SHA256),
            };
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return new { error = "unreadable certificate" };
        }
    }
}
