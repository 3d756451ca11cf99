using SelriTo.Core.Portal;
using SelriTo.Core.Portal.LiveSupport;
using Microsoft.Extensions.Logging;

namespace SelriTo.Web.Services;

/// <summary>
/// Singleton service that manages the ChatPortal.
/// The portal is the central hub for all live chat activity: one SupportAgentChannel
/// ("SupportAgent") and one SupportSessionChannel per customer.
/// </summary>
public class ChatPortalService
{
    private readonly ChatPortal _portal;
    private readonly IServiceProvider _serviceProvider;

    // Serializes replacement and creation of session places.
    private readonly object _sessionPlaceGate = new();

    public ChatPortalService(ILogger<ChatPortal> portalLogger, IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        // The portal lives as long as this service; all channel state is in memory and is lost on
        // restart.
        _portal = new ChatPortal("default", portalLogger);

        // Pre-create the agent channel
        _portal.GetOrCreatePlace("SupportAgent", () => new SupportAgentChannel(serviceProvider));
    }

    public ChatPortal Portal => _portal;

    /// <summary>
    /// Returns the global SupportAgentChannel.
    /// </summary>
    public SupportAgentChannel AgentChannel =>
        (SupportAgentChannel)_portal.GetOrCreatePlace("SupportAgent", () => new SupportAgentChannel(_serviceProvider));

    /// <summary>
    /// Returns the number of customers waiting for help.
    /// </summary>
    public int GetWaitingCustomerCount()
    {
        // Counts only customers whose Status is exactly "WAIT" (case-sensitive).
        return AgentChannel.GetAllCustomers().Count(c => c.Status == "WAIT");
    }

    /// <summary>
    /// Returns true if there is at least one live agent/customer presence for this session.
    /// Inspects in-memory state only.
    /// </summary>
    public bool IsLiveSession(int sessionId)
    {
        try
        {
            // Check for SupportSessionChannel with this session that has active agent connections
            if (_portal.GetAllPlaces()
                .OfType<SupportSessionChannel>()
                .Any(ch => ch.Session?.SessionId == sessionId && ch.GetAllUsers().Any(u => u.IsAgent)))
                return true;

            // Also check the customer list: a direct session match counts, a resumed session
            // counts only while the customer is recently active and not just visiting.
            string key = sessionId.ToString();
            // A resumed session stays live only if the customer was active in the last 30s, e.g.
            // activity 45s ago no longer counts.
            DateTime recent = DateTime.UtcNow.AddSeconds(-30);
            return AgentChannel.GetAllCustomers()
                .Any(c => c.SessionId == key
                    || (c.ResumeSessionId == sessionId
                        && c.Status != "VISIT"
                        && c.ActiveTime > recent));
        }
        catch { return false; }
    }

    /// <summary>
    /// After session merge, keep live visitor connections joined to the survivor channel and
    /// push a redirect so the widget re-joins under the new id (no reload needed).
    /// </summary>
    public void RedirectMergedSession(int sourceSessionId, int targetSessionId)
    {
        try
        {
            foreach (var ch in _portal.GetAllPlaces().OfType<SupportSessionChannel>())
            {
                // The MergedIntoSessionId match also redirects channels already merged into the
                // source, so chained merges reach the final survivor.
                if (ch.Session?.SessionId == sourceSessionId || ch.MergedIntoSessionId == sourceSessionId)
                    ch.RedirectTo(targetSessionId);
            }
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Gets or creates a SupportSessionChannel for a customer's active session.
    /// The channel is the in-memory real-time relay for visitor <-> agent messages.
    /// The place is keyed by the customer's unique identity, not by the session id.
    /// </summary>
    public SupportSessionChannel GetOrCreateSessionChannel(SupportCustomerItem customer)
    {
        string placeName = $"Support-Session-{customer.Identity.UniqueId}";
        // The lock makes the check, retire and recreate steps atomic, so two callers cannot both
        // replace the place or end up with different instances.
        lock (_sessionPlaceGate)
        {
            if (_portal.GetPlace(placeName) is SupportSessionChannel existing && existing.IsOverFor(customer))
            {
                // The existing place is over for this customer: retire it, close its
                // connections and create a fresh place below.
                _portal.RemovePlace(placeName);
                // Each connection is detached from the channel before the portal closes it, so the
                // close does not act on a still-attached channel.
                foreach (var connection in existing.GetAllConnections())
                {
                    existing.RemoveConnection(connection);
                    _portal.CloseConnection(connection);
                }
            }

            // After removal this builds a fresh channel; otherwise it returns the existing one,
            // which is still valid for this customer.
            return (SupportSessionChannel)_portal.GetOrCreatePlace(
                placeName,
                () => new SupportSessionChannel(customer, _serviceProvider) { PlaceName = placeName });
        }
    }
}
