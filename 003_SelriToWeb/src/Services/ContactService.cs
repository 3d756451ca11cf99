using System.Security.Claims;
using System.Text.Json;
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Util;
using Microsoft.Extensions.Logging;

namespace SelriTo.Web.Services;

/// <summary>
/// The visitor CRM: one contact per person, a session→contact link that is idempotent and
/// race-safe, scope checks for who may see a contact, and the custom attribute definitions.
///
/// <para>
/// <b>Identity.</b> A verified widget identity is the strongest key: once remembered as a channel
/// identity it always leads back to the same contact. Otherwise the email the visitor gave is the
/// identity, so the same person opening a second conversation later lands on the same contact. A
/// visitor with no email is matched by the stable <c>customerId</c> cookie, which keeps them one
/// row across conversations on the same browser.
/// </para>
/// </summary>
public sealed class ContactService : IContactLinker
{
    private readonly ISessionRepository _sessions;
    private readonly IContactRepository _contacts;
    private readonly ISettingsRepository _settings;
    private readonly ILogger<ContactService> _logger;
    private readonly IChannelRepository? _channels;

    public ContactService(ISessionRepository sessions, IContactRepository contacts,
        ISettingsRepository settings, ILogger<ContactService> logger, IChannelRepository? channels = null)
    {
        _sessions = sessions;
        _contacts = contacts;
        _settings = settings;
        _logger = logger;
        _channels = channels;
    }

    /// <summary>
    /// Every link of a session runs one at a time.
    ///
    /// <para>
    /// Two link calls for the same visitor in quick succession would both decide "no match →
    /// create" and insert two contacts describing the same person. The service is scoped, so an
    /// instance field would only serialise calls within one request; a static gate is the smallest
    /// thing that is correct for the whole process.
    /// </para>
    /// </summary>
    private static readonly SemaphoreSlim LinkGate = new(1, 1);

    /// <summary>
    /// Definitions as currently stored (one settings row).
    /// </summary>
    public async Task<List<AttributeDefinition>> GetDefinitionsAsync(CancellationToken ct = default)
    {
        var stored = await _settings.LoadSettingAsync("Contacts.AttributeDefinitions", ct);
        return ContactAttributes.Parse(stored);
    }

    /// <summary>
    /// Scope of a principal: all contacts (<c>contacts.manage</c>), the conversation-wide scope
    /// (<c>conversations.manage</c>), or otherwise the scope bound to the principal's own identifier.
    /// </summary>
    public static (ContactScope Scope, string? Operator) ScopeFor(ClaimsPrincipal user)
    {
        if (Permissions.Can(user, "contacts.manage"))
            return (ContactScope.All, null);
        if (Permissions.Can(user, "conversations.manage"))
            return (ContactScope.Conversations, null);
        return (ContactScope.Assigned, user.FindFirstValue(ClaimTypes.NameIdentifier));
    }

    /// <summary>True when the principal's scope contains this contact.</summary>
    public Task<bool> CanViewAsync(ClaimsPrincipal user, int contactId, CancellationToken ct = default)
    {
        var (scope, op) = ScopeFor(user);
        return _contacts.IsVisibleAsync(contactId, scope, op, ct);
    }

    /// <summary>
    /// Link the session to a contact, creating or updating the contact from the pre-chat form.
    /// Returns the linked contact id, or null when the session does not exist.
    /// </summary>
    public async Task<int?> LinkSessionAsync(int sessionId, CancellationToken ct = default)
    {
        // One at a time — see <see cref="LinkGate"/>. Released in the finally below on every exit path.
        await LinkGate.WaitAsync(ct);
        // Everything after the wait sits in this try so the gate is released even when a lookup or
        // write throws; a missing release would block every later link for the whole process.
        try
        {
            var session = await _sessions.GetByIdAsync(sessionId, ct);
            if (session is null) return null;
            // An already linked session returns its contact untouched, so repeated calls are cheap
            // and never relink or rewrite the contact.
            if (session.ContactId.HasValue) return session.ContactId; // linked once, forever

            var now = DateTime.UtcNow;
            // BeginTime is treated as UTC without conversion; seen drives LastSeenAt and
            // CreatedAt, so a local-time value would skew the newest-session comparison below.
            var seen = DateTime.SpecifyKind(session.BeginTime, DateTimeKind.Utc);
            var identity = WidgetIdentity.Parse(session.OAuthInfo);
            var verifiedPresented = identity?.IsVerified == true;
            // An enforced widget whose claim did not verify, or a thread marked unverified, must
            // not match or name an existing person.
            var unverifiedClaim = (identity is not null && !identity.IsVerified && identity.Enforced)
                || session.ExternalThreadId?.StartsWith("unverified:", StringComparison.Ordinal) == true;

            // A remembered channel identity is the strongest key there is.
            Contact? byChannel = null;
            // Without a channel repository the verified identity still wins on email and name, but
            // can neither be found nor remembered here.
            if (verifiedPresented && _channels is not null)
            {
                var known = await _channels.FindIdentityAsync("web", identity!.Identifier, ct);
                if (known is not null)
                {
                    byChannel = await _contacts.GetAsync(known.ContactId, ct);
                    // An erased contact is not a person anymore and must not have a session pointed at it.
                    if (byChannel?.ErasedAt.HasValue == true) byChannel = null;
                }
            }

            // A verified email wins over the one from the pre-chat form.
            var email = verifiedPresented && identity!.Email is not null ? identity.Email : session.Email;
            var emailKey = ContactRules.NormalizeEmail(email);

            // Matched by email, or matched by visitor id. The visitor id is how an anonymous visitor
            // with no email is still ONE record across conversations.
            Contact? byEmail = null;
            Contact? byVisitor = null;
            // A channel match skips both lookups, and an unverified claim never looks anyone up,
            // so it cannot land on an existing person by email or cookie.
            if (byChannel is null && !unverifiedClaim)
            {
                if (emailKey is not null)
                    byEmail = await _contacts.GetByEmailAsync(emailKey, ct);

                // The visitor id is only tried when the email found nothing; this session's own id
                // is passed along to the lookup.
                if (byEmail is null && ContactRules.IsLinkableVisitorId(session.CustomerId))
                    byVisitor = await _contacts.GetByVisitorIdAsync(session.CustomerId,
                        session.SessionId, ct);
            }

            ContactRules.LinkDecision decision;
            if (byChannel is not null)
            {
                // Adopt the email only when the channel contact has none and no other contact owns it.
                var adoptEmail = byChannel.EmailNormalized is null && emailKey is not null;
                // A second lookup is needed because byEmail was skipped when the channel matched;
                // adopting an email another contact owns would give two contacts the same
                // normalized email.
                if (adoptEmail)
                    adoptEmail = await _contacts.GetByEmailAsync(emailKey!, ct) is null;
                decision = new ContactRules.LinkDecision(ContactRules.LinkKind.Existing, byChannel.ContactId,
                    adoptEmail);
            }
            else if (unverifiedClaim)
            {
                // Never match an unverified claim: it gets a contact of its own, without the email.
                decision = new ContactRules.LinkDecision(ContactRules.LinkKind.Create, null, false);
                // Clearing the key keeps the email off the new contact and out of the name, since
                // NameFor receives it below.
                emailKey = null;
            }
            else
            {
                decision = ContactRules.Decide(emailKey, byEmail?.ContactId,
                    byVisitor is null ? null : (byVisitor.ContactId, byVisitor.EmailNormalized));
            }

            string? phone = ContactRules.Clean(
                (verifiedPresented ? identity!.Phone : null)
                    ?? ContactAttributes.PreChatField(session.CustomData, new[] { "phone", "telephone", "tel" }), 40);
            string? company = ContactRules.Clean(
                ContactAttributes.PreChatField(session.CustomData, new[] { "company", "organization", "organisation" }), 120);

            Contact contact;
            bool seenIsLatest;
            if (decision.Kind == ContactRules.LinkKind.Create)
            {
                // NEVER name a visitor after an address; a verified name is their own words and wins.
                contact = await _contacts.CreateAsync(new Contact
                {
                    Name = ContactRules.NameFor(verifiedPresented && identity!.Name is not null
                        ? identity.Name : session.DisplayName, emailKey),
                    Email = emailKey is null ? null : ContactRules.Clean(email, 254),
                    EmailNormalized = emailKey,
                    Phone = phone,
                    Company = company,
                    CreatedAt = seen,
                    UpdatedAt = now,
                    LastSeenAt = seen,
                }, ct);
                seenIsLatest = true;
            }
            else
            {
                // Existing implies exactly one of these was found; the order mirrors the lookup
                // priority, channel, then email, then visitor.
                contact = byChannel ?? byEmail ?? byVisitor!;

                // Only the newest session may refresh values a verified identity owns.
                seenIsLatest = contact.LastSeenAt is null || seen >= contact.LastSeenAt;

                var changed = false;
                if (decision.AdoptEmail)
                {
                    contact.Email = ContactRules.Clean(email, 254);
                    contact.EmailNormalized = emailKey;
                    changed = true;
                }
                // Only a placeholder name is replaced, and only by a real one, so a human-entered
                // name survives any later form.
                if (ContactRules.IsPlaceholderName(contact.Name)
                    && !ContactRules.IsPlaceholderName(session.DisplayName))
                {
                    // Never overwrite a human name; never replace the placeholder with another one.
                    contact.Name = ContactRules.NameFor(session.DisplayName, emailKey);
                    changed = true;
                }
                // Compared against the NameFor result, not the raw name, so an identical verified
                // name does not mark the contact changed on every link.
                if (verifiedPresented && seenIsLatest && identity!.Name is not null
                    && contact.Name != ContactRules.NameFor(identity.Name, emailKey))
                {
                    // A verified identity is authoritative and refreshes existing values —
                    // unlike the free-text form fields below, which never overwrite a human value.
                    contact.Name = ContactRules.NameFor(identity.Name, emailKey);
                    changed = true;
                }
                if (verifiedPresented && seenIsLatest && phone is not null && contact.Phone != phone)
                {
                    contact.Phone = phone;
                    changed = true;
                }
                // Form values fill only empty fields; an older session, or an unverified one,
                // never overwrites a phone or company already stored.
                if (contact.Phone is null && phone is not null) { contact.Phone = phone; changed = true; }
                if (contact.Company is null && company is not null) { contact.Company = company; changed = true; }

                if (seenIsLatest && contact.LastSeenAt != seen)
                {
                    contact.LastSeenAt = seen;
                    changed = true;
                }
                // The conversation began before this contact existed: bring the first-seen date back to it.
                if (seen < contact.CreatedAt)
                {
                    contact.CreatedAt = seen;
                    changed = true;
                }

                // UpdatedAt moves only on a real change, so relinks that alter nothing cost no
                // write.
                if (changed)
                {
                    contact.UpdatedAt = now;
                    await _contacts.UpdateAsync(contact, ct);
                }
            }

            // Attributes first and pointer second: a crash between the two leaves an orphan contact
            // rather than a session pointing at nothing. Only the latest session overwrites answers.
            await ApplyPreChatAttributesAsync(contact.ContactId, session.CustomData,
                seenIsLatest, ct);

            // Attributes carried by the widget identity; a verified one always overwrites.
            if (identity is not null && !unverifiedClaim && identity.Attributes.Count > 0)
                await ApplyPreChatAttributesAsync(contact.ContactId,
                    JsonSerializer.Serialize(identity.Attributes), seenIsLatest || verifiedPresented, ct);

            // Remember the verified identity so the next conversation finds this contact directly.
            if (verifiedPresented && byChannel is null && _channels is not null)
                await _channels.TryAddIdentityAsync(new ContactChannelIdentity
                {
                    ContactId = contact.ContactId,
                    Kind = "web",
                    Identifier = identity!.Identifier,
                    DisplayName = identity.Name,
                    CreatedAt = now,
                }, ct);

            int contactId = contact.ContactId;
            // The patch refuses if a ContactId appeared meanwhile, yet this method still returns
            // the new contactId rather than the stored one.
            await _sessions.PatchAsync(sessionId, s =>
            {
                if (s.ContactId.HasValue) return false;
                s.ContactId = contactId;
                return true;
            }, ct);

            return contactId;
        }
        finally
        {
            LinkGate.Release();
        }
    }

    /// <summary>
    /// Writes the pre-chat answers that match a definition. Without <paramref name="overwrite"/>,
    /// keys the contact already holds are left alone.
    /// </summary>
    private async Task ApplyPreChatAttributesAsync(int contactId, string? customData, bool overwrite,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(customData)) return;

        var definitions = await GetDefinitionsAsync(ct);
        var answers = ContactAttributes.FromPreChat(customData, definitions);
        if (answers.Count == 0) return;

        // Overwrite skips reading existing attributes entirely, so every answer is written.
        var existing = overwrite ? null : await _contacts.GetAttributesAsync(contactId, ct);
        var toWrite = new Dictionary<string, (string Value, double? Number)>();
        foreach (var (key, answer) in answers)
        {
            // Only missing keys are written; a key the contact already holds keeps its value even
            // when the answer differs.
            if (existing is null || !existing.ContainsKey(key))
                toWrite[key] = answer;
        }
        await _contacts.SetAttributesAsync(contactId, toWrite, ct);
    }

    /// <summary>
    /// <see cref="LinkSessionAsync"/> that never fails the caller: errors are logged and the
    /// session stays unlinked until the next attempt.
    /// </summary>
    public async Task<int?> TryLinkSessionAsync(int sessionId, CancellationToken ct = default)
    {
        try
        {
            return await LinkSessionAsync(sessionId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not link session {SessionId} to a contact; it links on next view or restart",
                sessionId);
            return null;
        }
    }
}
