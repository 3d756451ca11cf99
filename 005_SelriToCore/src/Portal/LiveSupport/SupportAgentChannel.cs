/*
 * Keeps an in-memory list of site visitors, keyed by visitor id without regard to case, and
 * publishes each change to signed-in agents. Visitor pings go through HandleCustomerWait, which
 * adds or refreshes an entry. The other methods move a visitor between VISIT, SERVERINVITE, WAIT
 * and GOSERVICE; SERVICE is set by the visitor's session place. Each method changes the entry
 * under Gate and sends the customer line after leaving the lock. Maintain drops visitors that went
 * quiet and records an abandoned wait as a missed chat. A visitor's chat lives in a separate place
 * named SessionPlacePrefix plus the visitor id, which this class looks up through the portal.
 */
using System.Collections.Specialized;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Core.Portal.LiveSupport;

/// <summary>
/// The "SupportAgent" place: signed-in agents are its users, and it keeps the visitors the site
/// knows about — browsing, invited, queued or in a chat. Agents see every change to that list
/// as S_ITEM_ADDED / S_ITEM_UPDATED / S_ITEM_REMOVED lines and accept queued visitors here.
/// </summary>
public sealed class SupportAgentChannel : ChatPlace
{
    /// <summary>
    /// Place name under which session places find this channel through the portal.
    /// </summary>
    public const string Name = "SupportAgent";
    /// <summary>
    /// Followed by the visitor's unique id, this names the visitor's session place; SessionPlaceOf
    /// looks the place up with it.
    /// </summary>
    public const string SessionPlacePrefix = "Support-Session-";
    /// <summary>A browsing or invited visitor without a ping for this long is forgotten.</summary>
    public static readonly TimeSpan VisitTimeout = TimeSpan.FromMinutes(15);
    /// <summary>A queued visitor without a ping for this long has given up: the chat is recorded as missed.</summary>
    public static readonly TimeSpan WaitTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Root provider; every database step opens its own scope from it, because the channel outlives
    /// any single request.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Read and written only under Gate. Ids differing only in case map to the same visitor.
    /// </summary>
    private readonly Dictionary<string, SupportCustomerItem> _customers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only stores the provider and sets the place name; no visitor exists until the first ping.
    /// </summary>
    public SupportAgentChannel(IServiceProvider services)
    {
        _services = services;
        PlaceName = Name;
    }

    /// <summary>
    /// Taken under Gate so the count matches a consistent view of the dictionary.
    /// </summary>
    public int CustomerCount { get { lock (Gate) return _customers.Count; } }

    /// <summary>
    /// Returns a snapshot copy, so callers can loop over it and call RemoveCustomer without
    /// changing the collection they are iterating.
    /// </summary>
    public SupportCustomerItem[] GetAllCustomers() { lock (Gate) return _customers.Values.ToArray(); }

    public SupportCustomerItem? FindCustomer(string? uniqueId)
    {
        // A null or empty id finds nothing, without taking the lock.
        if (string.IsNullOrEmpty(uniqueId)) return null;
        lock (Gate) return _customers.GetValueOrDefault(uniqueId);
    }

    /// <summary>
    /// Records a visitor's ping (presence, visit or wait): a new visitor is added as browsing, a
    /// known one refreshed. Routing fields change only while the visitor is still browsing.
    /// Returns the visitor's status after the ping, and the visitor.
    /// </summary>
    public (string, SupportCustomerItem) HandleCustomerWait(ChatIdentity identity, string? department, string? question,
        string? email, string? customData, string? culture, string? browser, string? platform, string? url,
        string? referrer, string? productName, string? productKey, string? contextData, string? userAgent,
        string? screenSize, string? pageTitle, string? identityClaimJson, HashSet<string>? departmentAgentIds,
        bool notifyAgents)
    {
        SupportCustomerItem customer;
        bool added;
        lock (Gate)
        {
            // A visitor who is not yet known gets a new item in VISIT status, and the ping is then
            // reported as S_ITEM_ADDED instead of S_ITEM_UPDATED.
            added = !_customers.TryGetValue(identity.UniqueId, out customer!);
            if (added) _customers[identity.UniqueId] = customer = new SupportCustomerItem(identity);

            var now = DateTime.UtcNow;
            customer.ActiveTime = now;
            // A blank IP or display name in the ping keeps the stored value instead of clearing
            // it.
            if (!string.IsNullOrEmpty(identity.IPAddress)) customer.Identity.IPAddress = identity.IPAddress;
            if (!string.IsNullOrWhiteSpace(identity.DisplayName)) customer.DisplayName = identity.DisplayName;
            // Department, routed agents and question are frozen once the visitor has queued or
            // been accepted, so a later ping cannot move a waiting or running chat to another
            // department.
            if (customer.Status is "VISIT" or "SERVERINVITE")
            {
                customer.Department = department ?? customer.Department;
                customer.DepartmentAgentIds = departmentAgentIds ?? customer.DepartmentAgentIds;
                customer.Question = question ?? customer.Question;
            }
            // A null argument keeps the earlier value; an empty string replaces it.
            customer.Email = email ?? customer.Email;
            customer.CustomData = customData ?? customer.CustomData;
            customer.Culture = culture ?? customer.Culture;
            customer.Browser = browser ?? customer.Browser;
            customer.Platform = platform ?? customer.Platform;
            customer.Url = url ?? customer.Url;
            customer.Referrer = referrer ?? customer.Referrer;
            customer.ProductName = productName ?? customer.ProductName;
            customer.ProductKey = productKey ?? customer.ProductKey;
            customer.ContextData = contextData ?? customer.ContextData;
            customer.UserAgent = userAgent ?? customer.UserAgent;
            customer.ScreenSize = screenSize ?? customer.ScreenSize;
            customer.PageTitle = pageTitle ?? customer.PageTitle;
            customer.OAuthInfo = identityClaimJson ?? customer.OAuthInfo;
        }
        // Sent after the lock is released. NotifyAgents checks again that the visitor is still
        // listed, so a visitor removed in between produces no line.
        if (notifyAgents) NotifyAgents(customer, added ? "S_ITEM_ADDED" : "S_ITEM_UPDATED");
        return (customer.Status, customer);
    }

    /// <summary>Puts a visitor in the queue: the wait starts now.</summary>
    public void SetCustomerWaiting(SupportCustomerItem customer)
    {
        lock (Gate)
        {
            customer.Status = "WAIT";
            customer.BeginTime = customer.ActiveTime = DateTime.UtcNow;
            // Each wait gets a fresh key, so agents see a new queue entry whenever the visitor
            // queues again, until SessionId replaces it in the customer line.
            customer.QueueKey = Guid.NewGuid().ToString("N");
        }
        NotifyAgents(customer);
    }

    /// <summary>The visitor answered (or dismissed) an invitation: back to browsing.</summary>
    public void ClearCustomerInvite(SupportCustomerItem customer)
    {
        lock (Gate)
        {
            // Only an invited visitor is changed; in any other status nothing happens and agents
            // are not notified.
            if (customer.Status != "SERVERINVITE") return;
            customer.Status = "VISIT";
            customer.InviteMessage = null;
        }
        NotifyAgents(customer);
    }

    /// <summary>Invites a browsing visitor to chat; false when the visitor is past browsing.</summary>
    public bool InviteCustomer(SupportCustomerItem customer, ChatPlaceUser agent, string message)
    {
        lock (Gate)
        {
            // The id check also refuses an item that has already been removed from the list, even
            // if a caller still holds it.
            if (customer.Status != "VISIT" || !_customers.ContainsKey(customer.Identity.UniqueId)) return false;
            customer.Status = "SERVERINVITE";
            customer.InviteMessage = message;
            customer.InvitedBy = agent.Identity.UniqueId;
        }
        NotifyAgents(customer);
        return true;
    }

    /// <summary>
    /// Sends a visitor in a chat back to the queue of another department; false when the
    /// visitor is not in a chat.
    /// </summary>
    public bool ReturnCustomerToQueue(SupportCustomerItem customer, string department, HashSet<string>? routedAgents)
    {
        lock (Gate)
        {
            // Only an accepted or running chat can be sent back. The routing agent is cleared so
            // any agent in the new routing set can accept it again.
            if (customer.Status is not ("GOSERVICE" or "SERVICE") || !_customers.ContainsKey(customer.Identity.UniqueId))
                return false;
            customer.Status = "WAIT";
            customer.Department = department;
            customer.DepartmentAgentIds = routedAgents;
            customer.RoutingAgentId = null;
            // The wait clock restarts here, so Maintain gives the re-queued visitor a full
            // WaitTimeout before treating them as gone.
            customer.ActiveTime = DateTime.UtcNow;
        }
        NotifyAgents(customer);
        return true;
    }

    /// <summary>Forgets a visitor; a chat still open in their session place is ended.</summary>
    public bool RemoveCustomer(string uniqueId)
    {
        SupportCustomerItem? customer;
        lock (Gate)
        {
            // Removal happens under the lock; the broadcast and the end of the chat follow outside
            // it.
            if (!_customers.Remove(uniqueId, out customer)) return false;
        }
        Broadcast(ChatUtility.JoinMessage("S_ITEM_REMOVED", customer.Identity.UniqueId, "CUSTOMER", customer.Identity.UniqueId));
        // The chat ends only if the session place still belongs to this same item; a place left
        // over from an earlier visit with the same id is not touched.
        SessionPlaceOf(customer)?.End("agent");
        return true;
    }

    /// <summary>The live session place of this visitor's current chat, if one is open.</summary>
    internal SupportSessionChannel? SessionPlaceOf(SupportCustomerItem customer) =>
        Portal?.GetPlace(SessionPlacePrefix + customer.Identity.UniqueId) is SupportSessionChannel ch
        && ReferenceEquals(ch.Customer, customer) ? ch : null;

    /// <summary>Tells every agent connection about a visitor's current state.</summary>
    internal void NotifyAgents(SupportCustomerItem customer, string command = "S_ITEM_UPDATED")
    {
        // The lock covers only the membership check. This stops lines about visitors who have
        // already been removed.
        lock (Gate)
            if (!_customers.ContainsKey(customer.Identity.UniqueId)) return;
        Broadcast(CustomerItem(command, customer));
    }

    /// <summary>The customer line: [2] CUSTOMER, [3] id, [7] conversation or queue key, [10] name, [13] status.</summary>
    private static string CustomerItem(string command, SupportCustomerItem c) =>
        ChatUtility.JoinMessage(command, c.Identity.UniqueId, "CUSTOMER", c.Identity.UniqueId, c.Department,
            c.Question, c.Email, c.SessionId ?? c.QueueKey, c.BeginTime.Ticks.ToString(), c.ActiveTime.Ticks.ToString(),
            c.DisplayName, c.Identity.IPAddress, c.RoutingAgentId, c.Status, c.Url, c.PageTitle, c.Referrer, c.Culture,
            c.Browser, c.Platform, c.InviteMessage, c.SiteId?.ToString());

    /// <summary>
    /// Agents must be signed in. Anonymous identities are answered with REJECT, and any other
    /// identity gets null.
    /// </summary>
    protected internal override Task<string?> AdmitAsync(ChatIdentity identity, NameValueCollection nvc) =>
        Task.FromResult(identity.IsAnonymous ? "REJECT" : null);

    protected internal override async Task OnConnectedAsync(ChatConnection connection, bool newUser,
        NameValueCollection nvc, ChatResponse response)
    {
        var user = connection.PlaceUser!;
        var status = nvc["OnlineStatus"]?.Trim().ToUpperInvariant();
        var changed = false;
        // Only the four known values, compared after trimming and upper-casing, are accepted; an
        // unknown or unchanged status is ignored.
        if (status is "ONLINE" or "AWAY" or "BUSY" or "OFFLINE" && status != user.OnlineStatus)
        {
            user.OnlineStatus = status;
            changed = true;
        }
        if (nvc["AppearOffline"] is { } appear)
        {
            // Only "1" or "true" in any case count as true. Any other value, such as "yes", sets
            // false and still counts as a change.
            user.AppearOffline = appear is "1" || appear.Equals("true", StringComparison.OrdinalIgnoreCase);
            changed = true;
        }
        await base.OnConnectedAsync(connection, newUser, nvc, response);
        // A user who is new to the place gets no S_USER_UPDATED here; only a returning agent whose
        // status or visibility changed is broadcast.
        if (changed && !newUser) Broadcast(UserItem("S_USER_UPDATED", user));
        // The connecting agent receives the whole current visitor list as S_ITEM_ADDED lines in
        // its own response.
        foreach (var customer in GetAllCustomers())
            response.Messages.Add(CustomerItem("S_ITEM_ADDED", customer));
    }

    protected internal override Task OnMessageAsync(ChatConnection connection, string[] fields, NameValueCollection nvc,
        ChatResponse response)
    {
        // Every other command is handled by the base place.
        if (fields[0] != "ACCEPTCUSTOMER") return base.OnMessageAsync(connection, fields, nvc, response);

        var agentId = connection.Identity.UniqueId;
        var customer = FindCustomer(Field(fields, 0));
        // A missing or non-numeric MaxSessions parses as 0, which means no limit.
        int.TryParse(nvc["MaxSessions"], out var maxSessions);
        string? refusal = null;
        // The checks and the claim happen under one lock, so two agents accepting the same visitor
        // cannot both win. When the same agent accepts again, the request is not refused and only
        // sends a fresh notification. For the limit, MaxSessions 3 with three GOSERVICE or SERVICE
        // chats already routed to this agent gives LIMIT. A visitor whose routing set is non-empty
        // and lacks this agent gives DEPARTMENT.
        lock (Gate)
        {
            if (customer == null) refusal = "NOTFOUND";
            else if (customer.Status is "GOSERVICE" or "SERVICE")
                refusal = string.Equals(customer.RoutingAgentId, agentId, StringComparison.OrdinalIgnoreCase) ? null : "TAKEN";
            else if (customer.Status != "WAIT") refusal = "NOTWAITING";
            else if (customer.DepartmentAgentIds is { Count: > 0 } routed && !routed.Contains(agentId)) refusal = "DEPARTMENT";
            else if (maxSessions > 0 && _customers.Values.Count(c => c.Status is "GOSERVICE" or "SERVICE"
                         && string.Equals(c.RoutingAgentId, agentId, StringComparison.OrdinalIgnoreCase)) >= maxSessions)
                refusal = "LIMIT";
            else
            {
                customer.Status = "GOSERVICE";
                customer.RoutingAgentId = agentId;
            }
        }
        // A refusal goes only to the asking agent; the id field is null when the visitor was not
        // found.
        if (refusal != null)
        {
            response.Messages.Add(ChatUtility.JoinMessage("S_ACCEPT_REFUSED", customer?.Identity.UniqueId, refusal));
            return Task.CompletedTask;
        }
        // Agents see GOSERVICE and the routing agent; SERVICE follows once the visitor is in the
        // session place.
        NotifyAgents(customer!);
        return Task.CompletedTask;
    }

    /// <summary>Forgets visitors that went quiet; a queued one that gave up is recorded as a missed chat.</summary>
    protected internal override void Maintain(DateTime now)
    {
        // Works on a snapshot; RemoveCustomer and RecordMissedAsync each handle their own locking
        // and scopes.
        base.Maintain(now);
        foreach (var c in GetAllCustomers())
        {
            // A visitor browsing or invited for 16 minutes without a ping passes VisitTimeout and
            // is removed. A visitor queued for 3 minutes with no open session place passes
            // WaitTimeout. While a queued visitor's session place is open, ActiveTime is refreshed
            // on every pass, so the wait never times out.
            var quiet = now - c.ActiveTime;
            var inChat = SessionPlaceOf(c) is { } place && !place.IsEnded;
            if (c.Status is "VISIT" or "SERVERINVITE" && quiet > VisitTimeout
                || c.Status == "WAIT" && !inChat && quiet > WaitTimeout)
            {
                // Only a wait that never got a conversation counts as missed. The record is
                // written in the background from the item, which stays usable after removal.
                if (c.Status == "WAIT" && c.SessionId == null) _ = RecordMissedAsync(c);
                RemoveCustomer(c.Identity.UniqueId);
            }
            else if (c.Status is "GOSERVICE" or "SERVICE" && !inChat && quiet > WaitTimeout)
                RemoveCustomer(c.Identity.UniqueId);
            else if (c.Status == "WAIT" && inChat)
                c.ActiveTime = now;
        }
    }

    /// <summary>
    /// Failures of any step, including opening the scope, are logged and never reach Maintain.
    /// Without a registered repository nothing is recorded.
    /// </summary>
    private async Task RecordMissedAsync(SupportCustomerItem c)
    {
        try
        {
            using var scope = _services.CreateScope();
            var missed = scope.ServiceProvider.GetService<IMissChatRepository>();
            if (missed == null) return;
            await missed.AddAsync(new SupportMissChat
            {
                BeginTime = c.BeginTime,
                CustomerId = Clip(c.Identity.UniqueId, 100),
                DepartmentId = await SupportSessionChannel.DepartmentIdAsync(scope.ServiceProvider, c.Department),
                DisplayName = Clip(c.DisplayName, 100),
                Question = c.Question,
                IPAddress = Clip(c.Identity.IPAddress, 64),
                PageUrl = Clip(c.Url, 1000),
                Referrer = Clip(c.Referrer, 1000),
                Browser = Clip(c.Browser, 200),
                Culture = Clip(c.Culture, 20),
                Platform = Clip(c.Platform, 200),
                CustomData = c.CustomData,
                Email = Clip(c.Email, 254),
            });
        }
        catch (Exception ex)
        {
            // Logger may be null; a failure is then dropped silently.
            Logger?.LogWarning(ex, "Could not record the missed chat of {Visitor}", c.Identity.UniqueId);
        }
    }

    /// <summary>
    /// Cuts to the first max characters to fit the stored column; for example, Clip("abcdef", 4)
    /// gives "abcd", and null stays null.
    /// </summary>
    internal static string? Clip(string? value, int max) =>
        value == null ? null : value.Length <= max ? value : value[..max];
}
