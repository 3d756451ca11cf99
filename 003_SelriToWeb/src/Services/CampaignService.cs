/*
 * Validates campaign edits and decides which running campaigns a visitor should receive.
 * ApplyAsync checks trimmed input against the limits below and writes to the campaign only after
 * every check passes. EligibleAsync takes the running campaigns and drops those already delivered
 * to the visitor or whose URL match fails. It then admits campaigns without a segment directly,
 * and admits segmented ones only when the visitor resolves to a contact that the segment's filter
 * matches. Contact resolution runs at most once per call, and only when a segmented candidate
 * exists.
 */
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>
/// Proactive campaign rules: validating an edit and deciding whether a campaign
/// may fire for a visitor.
/// </summary>
public sealed class CampaignService(
    ICampaignRepository campaigns,
    IContactRepository contacts,
    ContactService contactService,
    IChannelRepository channels = null)
{
    public const int MaxNameLength = 120;
    public const int MaxMessageLength = 1000;
    public const int MaxSenderLength = 50;
    public const int MaxUrlMatchLength = 400;
    public const int MaxDwellSeconds = 3600;

    /// <summary>The most campaigns allowed.</summary>
    public const int MaxCampaigns = 200;

    /// <summary>
    /// SenderName and UrlMatch may be blank and are then stored as null; a null DwellSeconds takes
    /// a default of 5.
    /// </summary>
    public sealed record Input(
        string Name,
        string Message,
        string SenderName,
        bool Enabled,
        string UrlMatch,
        int? SegmentId,
        int? DwellSeconds,
        DateTime? StartsAt,
        DateTime? EndsAt);

    /// <summary>Validates a draft and copies it onto the campaign. Returns an error, or null.</summary>
    public async Task<string> ApplyAsync(Input input, Campaign target, CancellationToken ct)
    {
        // Trimming happens before the length check, so a whitespace-only name becomes "" and is
        // rejected as empty.
        var name = input.Name?.Trim() ?? "";
        var message = input.Message?.Trim() ?? "";
        if (name.Length == 0 || name.Length > MaxNameLength)
            return $"Name must be 1-{MaxNameLength} characters.";
        if (message.Length == 0 || message.Length > MaxMessageLength)
            return $"Message must be 1-{MaxMessageLength} characters.";

        // A null sender gives a null Length, and null > 50 is false, so an absent sender passes
        // this check.
        var sender = string.IsNullOrWhiteSpace(input.SenderName) ? null : input.SenderName.Trim();
        if (sender?.Length > MaxSenderLength)
            return $"Sender name must be {MaxSenderLength} characters or fewer.";

        var url = string.IsNullOrWhiteSpace(input.UrlMatch) ? null : input.UrlMatch.Trim();
        if (url?.Length > MaxUrlMatchLength)
            return $"The page match must be {MaxUrlMatchLength} characters or fewer.";

        // Zero is allowed, so a campaign can fire with no delay; 3601 is rejected.
        var dwell = input.DwellSeconds ?? 5;
        if (dwell < 0 || dwell > MaxDwellSeconds)
            return $"Delay must be 0-{MaxDwellSeconds} seconds.";

        var starts = ToUtc(input.StartsAt);
        var ends = ToUtc(input.EndsAt);
        // The order is checked only when both bounds are set, and equal instants are rejected
        // because the end must be strictly later.
        if (starts is not null && ends is not null && ends <= starts)
            return "The end must be after the start.";

        // The segment lookup is the only check that reaches the repository, and it runs after all
        // the local checks.
        if (input.SegmentId is { } segmentId && (await contacts.GetSegmentAsync(segmentId, ct)) is null)
            return "That contact segment no longer exists.";

        // Nothing is assigned until every check has passed, so a returned error leaves the target
        // unchanged.
        target.Name = name;
        target.Message = message;
        target.SenderName = sender;
        target.Enabled = input.Enabled;
        target.UrlMatch = url;
        target.SegmentId = input.SegmentId;
        target.DwellSeconds = dwell;
        target.StartsAt = starts;
        target.EndsAt = ends;
        return null;
    }

    // Local values are converted to UTC; Unspecified values are taken as UTC.
    static DateTime? ToUtc(DateTime? value) => value?.Kind switch
    {
        DateTimeKind.Local => value.Value.ToUniversalTime(),
        DateTimeKind.Unspecified => DateTime.SpecifyKind(value.Value, DateTimeKind.Utc),
        _ => value
    };

    /// <summary>Whether the visitor's current page satisfies the campaign's URL match.</summary>
    public static bool UrlMatches(string urlMatch, string pageUrl)
        => string.IsNullOrWhiteSpace(urlMatch)
            || (pageUrl is not null && pageUrl.Contains(urlMatch.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a campaign is inside its enabled window, and why not otherwise.</summary>
    public static string Status(Campaign c, DateTime nowUtc)
    {
        if (!c.Enabled) return "disabled";
        // A null StartsAt makes this lifted comparison false, so a campaign with no start counts
        // as already started.
        if (c.StartsAt > nowUtc) return "scheduled";
        // The end is exclusive: when nowUtc equals EndsAt, the campaign reports "ended".
        if (c.EndsAt is not null && c.EndsAt <= nowUtc) return "ended";
        return "running";
    }

    /// <summary>
    /// The contact a visitor resolves to: a verified platform identity wins,
    /// then a link-eligible visitor id.
    /// Null when the visitor is unknown or carries nothing linkable.
    /// </summary>
    public async Task<int?> ResolveContactAsync(string visitorId, WidgetIdentity.Claim verifiedIdentity, CancellationToken ct)
    {
        // A verified claim is looked up as a "web" channel identity, and only when a channel
        // repository was supplied.
        if (verifiedIdentity?.IsVerified == true && channels is not null)
        {
            var identity = await channels.FindIdentityAsync("web", verifiedIdentity.Identifier, ct);
            // A verified claim with no stored identity falls through to the visitor-id path.
            if (identity is not null) return identity.ContactId;
        }
        // An unverified claim that is enforced stops resolution entirely, so its visitor id is
        // never used either.
        if (verifiedIdentity is not null && !verifiedIdentity.IsVerified && verifiedIdentity.Enforced)
            return null;

        if (ContactRules.IsLinkableVisitorId(visitorId))
        {
            var contact = await contacts.GetByVisitorIdAsync(visitorId, 0, ct);
            return contact?.ContactId;
        }
        return null;
    }

    /// <summary>
    /// Filters the running campaigns down to those the visitor may receive now.
    /// Segmentless campaigns are eligible for everyone; segmented ones need a
    /// resolved contact inside the segment.
    /// </summary>
    public async Task<(IReadOnlyList<Campaign> Eligible, int? ContactId)> EligibleAsync(
        string visitorId, string pageUrl, WidgetIdentity.Claim verifiedIdentity, CancellationToken ct)
    {
        IReadOnlyList<Campaign> running = await campaigns.GetRunningAsync(DateTime.UtcNow, ct);
        if (running.Count == 0) return (Array.Empty<Campaign>(), null);

        // Campaigns already delivered to this visitor are filtered out so that each one fires at
        // most once per visitor.
        var delivered = await campaigns.GetDeliveredAsync(visitorId, ct);
        var candidates = running
            .Where(c => !delivered.Contains(c.CampaignId) && UrlMatches(c.UrlMatch, pageUrl))
            .ToList();
        // The empty candidate list is returned as is, without attempting to resolve a contact.
        if (candidates.Count == 0) return (candidates, null);

        int? contactId = null;
        var resolved = false;
        var eligible = new List<Campaign>();
        foreach (var c in candidates)
        {
            if (c.SegmentId is not { } segmentId)
            {
                eligible.Add(c);
                continue;
            }
            // Resolution is deferred until the first segmented candidate, so visitors who see only
            // unsegmented campaigns cost no contact lookup.
            if (!resolved)
            {
                contactId = await ResolveContactAsync(visitorId, verifiedIdentity, ct);
                resolved = true;
            }
            // If no contact resolved, every segmented campaign is skipped, while unsegmented ones
            // already added remain.
            if (contactId is { } id && await InSegmentAsync(segmentId, id, ct))
                eligible.Add(c);
        }
        // ContactId stays null whenever no candidate had a segment, even for a known visitor.
        return (eligible, contactId);
    }

    async Task<bool> InSegmentAsync(int segmentId, int contactId, CancellationToken ct)
    {
        var segment = await contacts.GetSegmentAsync(segmentId, ct);
        if (segment is null) return false;

        // Both TryParse and Resolve return an error string on failure, and a segment whose filter
        // cannot be parsed or resolved matches no one.
        if (ContactFilter.TryParse(segment.FilterJson, out var filter) is not null) return false;
        var definitions = await contactService.GetDefinitionsAsync(ct);
        if (filter.Resolve(definitions, DateTime.UtcNow, out var query) is not null) return false;

        // The query is narrowed to the one contact and limited to a single row, so any returned
        // row means the contact is in the segment.
        var rows = await contacts.QueryAllAsync(query with { OnlyContactId = contactId }, 1, ct);
        return rows.Count > 0;
    }
}
