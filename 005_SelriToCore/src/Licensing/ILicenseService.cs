namespace SelriTo.Core.Licensing;

/// <summary>Reads and checks the install's licence file (selrito.lic).</summary>
public interface ILicenseService
{
    /// <summary>True when a verified licence is in place.</summary>
    bool IsLicensed { get; }

    /// <summary>The licence as it stands now (re-read every few seconds).</summary>
    LicenseInfo GetCurrentLicense();

    /// <summary>
    /// Whether an agent may connect to the agent hub, given how many agents are connected and
    /// whether this agent already is.
    /// </summary>
    bool CanAgentConnect(int connectedAgents, bool agentAlreadyConnected);
}
