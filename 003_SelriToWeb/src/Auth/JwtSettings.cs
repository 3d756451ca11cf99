namespace SelriTo.Web.Auth;

public class JwtSettings
{
    public const string SectionName = "Jwt";

    /// <summary>
    /// The signing key. Changing it signs out every existing session (JWT signature mismatch).
    /// </summary>
    public string SecretKey { get; set; } = "";
    public string Issuer { get; set; } = "SelriTo";
    public string Audience { get; set; } = "SelriTo";
    /// <summary>
    /// 480 minutes is 8 hours.
    /// </summary>
    public int ExpirationMinutes { get; set; } = 480; // 8 hours - full work day

    /// <summary>
    /// Tokens issued under the configured issuer and both fixed names are accepted; blank entries
    /// and duplicates are removed.
    /// </summary>
    public IReadOnlyList<string> AcceptedIssuers =>
        new[] { Issuer, "SelriTo", "ZChat" }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).ToArray();

    public IReadOnlyList<string> AcceptedAudiences =>
        new[] { Audience, "SelriTo", "ZChat" }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).ToArray();
}
