namespace SelriTo.Core.Licensing;

/// <summary>
/// Looks for <c>selrito.lic</c> in the application root (the Web host's content root) and reports
/// the install's licence. A licence file can only be trusted once its vendor signature is
/// verified, and this build holds no vendor public key: no file can be verified, so the install
/// is always unlicensed (Community edition, every paid feature off). A file placed or removed is
/// noticed within a few seconds.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>The licence file's name.</summary>
    public const string FileName = "selrito.lic";

    private const long RecheckMilliseconds = 5_000;

    private readonly string _path;
    private readonly object _lock = new();
    private LicenseInfo? _current;
    private long _checkedAt;

    /// <param name="applicationRoot">The folder the licence file is looked for in.</param>
    public LicenseService(string applicationRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationRoot);
        _path = Path.Combine(Path.GetFullPath(applicationRoot), FileName);
    }

    /// <inheritdoc />
    public bool IsLicensed => GetCurrentLicense().IsValid;

    /// <inheritdoc />
    public LicenseInfo GetCurrentLicense()
    {
        lock (_lock)
        {
            var now = Environment.TickCount64;
            if (_current is null || now - _checkedAt >= RecheckMilliseconds)
            {
                _current = Read();
                _checkedAt = now;
            }
            return _current;
        }
    }

    /// <summary>
    /// Seats are billed on trust and never cap who connects, so only the licence decides: an
    /// unlicensed install refuses agents.
    /// </summary>
    public bool CanAgentConnect(int connectedAgents, bool agentAlreadyConnected) => IsLicensed;

    private LicenseInfo Read()
    {
        bool present;
        try { present = File.Exists(_path); }
        catch (Exception) { present = false; }

        // The reason reaches anonymous callers (login, readiness probe), so it names no server path;
        // administrators see the paths on the plan page.
        var reason = present
            ? $"The license file {FileName} cannot be verified: this build holds no vendor public key, so no valid license was found. SelriTo runs unlicensed (Community edition)."
            : $"No valid license was found: {FileName} is not present in the application root. SelriTo runs unlicensed (Community edition).";
        return LicenseInfo.Unlicensed(present ? _path : null, _path, reason);
    }
}
