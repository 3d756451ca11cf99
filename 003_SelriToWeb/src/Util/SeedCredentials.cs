using System;
using System.Linq;

namespace SelriTo.Web.Util;

// A credential the seeder wrote is shared knowledge, not a secret this
// deployment generated. A deployment still carrying one is one login away
// from admin access. Detecting it lets Setup demand a real secret.
public static class SeedCredentials
{
    // The stored seed hashes, compared as they are; nothing has to be
    // derived at runtime.
    private static readonly string[] KnownSeedHashes =
    [
        "PBKDF2-SHA256:100000:WkNoYXRTZWVkQWRtaW4wMDE=:EWKmYeFMmYuH2TGGXstArQCCUm/Etv7EJAqaYTCR04s=",
        "PBKDF2-SHA256:100000:WkNoYXRTZWVkQWdlbnQwMDE=:UrPcESmWj496/w5vNYJFgrWeoLkgoVuQr5Tjw+K+0Gc="
    ];

    // Exact match only: a hash that merely looks plausible must not flag the install.
    public static bool IsSeedPassword(string? storedHash)
    {
        // Blank or missing hashes never count as seeded.
        if (string.IsNullOrWhiteSpace(storedHash)) return false;
        // Ordinal comparison of the whole stored string, so a rehash with a new salt or iteration
        // count of the same password is not detected.
        return KnownSeedHashes.Any(known => string.Equals(storedHash, known, StringComparison.Ordinal));
    }
}
