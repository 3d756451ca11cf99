using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelriTo.Web.Services.Push;

/// <summary>
/// VAPID (RFC 8292) and Web Push message encryption (RFC 8291), on .NET
/// primitives only - no external libraries.
///
/// A push is encrypted so the push service relaying it learns nothing: a P-256
/// ECDH with the device's public key, HKDF-SHA-256 over the shared secret and
/// the device's auth secret, then AES-128-GCM under the result in one record.
/// The server prepends a fresh ephemeral public key, which is why only the
/// device's public key (p256dh), the auth secret and the endpoint are ever stored.
/// </summary>
public static class WebPushCrypto
{
    /// <summary>
    /// The record size the sender declares in the message header.
    /// </summary>
    public const int RecordSize = 4096;

    /// <summary>
    /// Base64url without padding, as JWT and p256dh use. Example: bytes FB FF give "+/8=" and then
    /// "-_8".
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string value)
    {
        var s = value.Trim().Replace('-', '+').Replace('_', '/');
        // Restores the padding Base64Url drops: a remainder of 2 needs "==" and 3 needs "=". A
        // remainder of 1 is never valid, and FromBase64String throws FormatException.
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
        }

        return Convert.FromBase64String(s);
    }

    /// <summary>The 65-byte uncompressed point, which is the form a browser's p256dh takes.</summary>
    public static byte[] PublicKeyBytes(ECParameters p)
    {
        // 0x04 marks the uncompressed form. X fills bytes 1 to 32 and Y bytes 33 to 64, which
        // relies on P-256's 32-byte coordinates.
        var raw = new byte[65];
        raw[0] = 0x04;
        p.Q.X!.CopyTo(raw, 1);
        p.Q.Y!.CopyTo(raw, 33);
        return raw;
    }

    public static ECParameters FromPublicKeyBytes(byte[] raw)
    {
        // Only the 65-byte uncompressed form is accepted, so a 33-byte compressed key is rejected
        // here.
        if (raw.Length != 65 || raw[0] != 0x04)
        {
            throw new ArgumentException("Not an uncompressed P-256 public key.", nameof(raw));
        }

        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = raw[1..33], Y = raw[33..65] },
        };
    }

    /// <summary>
    /// The VAPID Authorization header for one push endpoint (RFC 8292): an ES256
    /// JWT naming the endpoint's origin, signed with the server's key, in the
    /// IEEE-1363 form (r then s). The k parameter is the same public key a
    /// browser passes to applicationServerKey.
    /// </summary>
    public static string VapidAuthorization(ECDsa signingKey, string endpoint, string subject, DateTimeOffset now)
    {
        var uri = new Uri(endpoint);
        // aud is the origin only, scheme and authority with no path. That is why the header is
        // built per endpoint.
        var audience = $"{uri.Scheme}://{uri.Authority}";

        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { typ = "JWT", alg = "ES256" }));
        var claims = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["aud"] = audience,
            // Twelve hours; RFC 8292 allows at most a day.
            ["exp"] = now.AddHours(12).ToUnixTimeSeconds(),
            ["sub"] = subject,
        }));

        // The signature covers the two base64url parts joined by a dot, exactly as they appear in
        // the token.
        var signingInput = System.Text.Encoding.ASCII.GetBytes($"{header}.{claims}");
        var signature = signingKey.SignData(
            signingInput,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        var publicKey = Base64Url(PublicKeyBytes(signingKey.ExportParameters(false)));
        return $"vapid t={header}.{claims}.{Base64Url(signature)}, k={publicKey}";
    }

    /// <summary>
    /// Encrypt one message for one device, as a single record, so
    /// <paramref name="plaintext"/> must fit one record of <see cref="RecordSize"/>.
    /// <paramref name="salt"/> and <paramref name="serverKey"/> exist for the
    /// tests to use the RFC's own inputs; in production both are fresh.
    /// </summary>
    public static byte[] Encrypt(
        byte[] plaintext,
        byte[] userAgentPublicKey,
        byte[] authSecret,
        byte[]? salt = null,
        ECDiffieHellman? serverKey = null)
    {
        // The record less the 86-byte header, the 16-byte tag and the delimiter.
        if (plaintext.Length > 3993)
        {
            throw new ArgumentException(
                "A push message must fit one record (under about 3.9 KB).",
                nameof(plaintext));
        }

        // A fresh 16-byte salt per message, together with a fresh ephemeral key, means the content
        // key and nonce differ for every push.
        salt ??= RandomNumberGenerator.GetBytes(16);

        // Only a key created here is disposed. A caller-supplied serverKey stays the caller's to
        // dispose.
        using var ephemeral = serverKey is null ? ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256) : null;
        var server = serverKey ?? ephemeral!;
        var serverPublicKey = PublicKeyBytes(server.ExportParameters(false));

        using var client = ECDiffieHellman.Create(FromPublicKeyBytes(userAgentPublicKey));
        var sharedSecret = server.DeriveRawSecretAgreement(client.PublicKey);

        // key_info is the label with its NUL, then the device key, then the server key, in that
        // order. Any other order derives a different key and the device cannot decrypt.
        var keyInfo = Concat(System.Text.Encoding.ASCII.GetBytes("WebPush: info\0"), userAgentPublicKey, serverPublicKey);
        // First stage: the auth secret is the HKDF salt, giving 32 bytes of input keying material.
        // The message salt is used only in the two stages below.
        var ikm = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, authSecret, keyInfo);
        var contentKey = HKDF.DeriveKey(
            HashAlgorithmName.SHA256, ikm, 16, salt, System.Text.Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"));
        var nonce = HKDF.DeriveKey(
            HashAlgorithmName.SHA256, ikm, 12, salt, System.Text.Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"));

        // Record = plaintext ++ padding delimiter. 2 marks a final record.
        var padded = Concat(plaintext, [2]);
        var cipher = new byte[padded.Length];
        var auth = new byte[16];
        using (var aes = new AesGcm(contentKey, AesGcm.TagByteSizes.MaxSize))
        {
            aes.Encrypt(nonce, padded, cipher, auth);
        }

        // Header layout: salt (16), record size as big-endian uint32 (4), key id length (1), then
        // the server public key as key id (65). That is 86 bytes in all.
        var header = new byte[16 + 4 + 1 + serverPublicKey.Length];
        salt.CopyTo(header, 0);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(16), RecordSize);
        header[20] = (byte)serverPublicKey.Length;
        serverPublicKey.CopyTo(header, 21);

        // AesGcm returns the tag separately, so it is appended after the ciphertext as the record
        // expects.
        return Concat(header, cipher, auth);
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var output = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(output, offset);
            offset += part.Length;
        }

        return output;
    }
}
