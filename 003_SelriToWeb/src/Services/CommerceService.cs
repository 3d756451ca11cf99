namespace SelriTo.Web.Services;

using SelriTo.Core.Commerce;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;

/// <summary>
/// Ecommerce behaviour - the module that turns the chat into a sales tool.
///
/// Two sides of the same coin: it COLLECTS what a visitor does in the store (so the operator has
/// the context people pay for in every other widget) and it EVALUATES triggers (rules telling
/// the widget when to make an offer). Ingest runs on every batch of events; Evaluate runs on the
/// visitor's poll, which the widget already sends.
/// </summary>
public sealed class CommerceService
{
    /// <summary>How long per-visitor behaviour is kept - conditions and history only look back this far.</summary>
    public static readonly TimeSpan History = TimeSpan.FromDays(30);

    /// <summary>How many stored events are read back to evaluate a visitor, newest first.</summary>
    public const int MaxHistoryEvents = 300;

    private readonly IVisitorEventRepository _events;
    private readonly ICommerceTriggerRepository _triggers;
    private readonly IFeatureGate _gate;
    private readonly TimeProvider _clock;

    public CommerceService(
        IVisitorEventRepository events, ICommerceTriggerRepository triggers, IFeatureGate gate, TimeProvider clock)
    {
        _events = events;
        _triggers = triggers;
        _gate = gate;
        _clock = clock;
    }

    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    // --- collection ---------------------------------------------------------

    /// <summary>
    /// Store a batch of events from a visitor's browser - normalised through
    /// <see cref="VisitorEventRules"/> like every other piece of visitor-supplied input, and
    /// stamped `occurredAt` from the BROWSER clock so re-sent (queued) events keep their time.
    /// The batch is rate limited per visitor against the rows already stored.
    /// </summary>
    public async Task<IngestResult> IngestAsync(
        string visitorId, int? contactId, IReadOnlyList<IncomingEvent> incoming, CancellationToken ct)
    {
        var now = Now;
        var stored = await _events.CountSinceAsync(visitorId, now.AddHours(-1), ct);
        // The hourly cap reuses MaxHistoryEvents: with 280 rows stored in the last hour, only 20
        // more are accepted; with 300 or more stored, the allowance is 0 and never negative.
        var allowance = Math.Max(0, MaxHistoryEvents - stored);

        var rejected = new List<Rejection>();
        var capped = false;
        var events = new List<VisitorEvent>();

        for (var i = 0; i < incoming.Count; i++)
        {
            // Entries past the twentieth are rejected without being normalised, so each keeps its
            // own index in the rejection list and the caller can match errors to the events it
            // sent.
            if (i >= 20)
            {
                rejected.Add(new Rejection(i, "At most 20 events per request."));
                continue;
            }

            var e = incoming[i];
            if (!VisitorEventRules.TryNormalize(e.Name, e.Properties, out var name, out var properties, out var reason))
            {
                rejected.Add(new Rejection(i, reason));
                continue;
            }
            // Only events that pass normalisation count against the allowance, so an invalid event
            // never uses up a slot that a later valid one could take.
            if (events.Count >= allowance)
            {
                capped = true;
                rejected.Add(new Rejection(i, "Too many events from this browser in the last hour."));
                continue;
            }

            events.Add(new VisitorEvent
            {
                VisitorId = visitorId,
                ContactId = contactId,
                Name = name,
                PropertiesJson = properties,
                PageUrl = VisitorEventRules.IsWebUrl(e.Url) ? e.Url : null,
                OccurredAt = VisitorEventRules.OccurredAt(now, e.AgeMs),
            });
        }

        // One write for the whole batch; it runs even when every event was rejected and the list
        // is empty.
        await _events.AddAsync(events, ct);
        return new IngestResult(events.Count, rejected, capped);
    }

    // --- evaluation ---------------------------------------------------------

    private static readonly Answer None = new(null, null);

    /// <summary>
    /// The commerce tab's decision for one visitor poll: which *visible* triggers are now due, and
    /// whether any *invisible* trigger (the conversational prompt) should check in again soon.
    /// Separate because the other awareness tabs should respond to a condition as soon as it becomes true, while the
    /// prompt is deliberately paced so the visitor isn't asked twice in the same moment.
    /// Returns a code for discount-code triggers and only when an offer is actually recorded - that is what
    /// makes the once-per-visitor policy real.
    /// </summary>
    public async Task<Answer> EvaluateAsync(string visitorId, bool exitIntent, bool visitStart, CancellationToken ct)
    {
        // When the paid feature is off, no trigger is read and the widget gets no check-in delay
        // either.
        if (!_gate.IsEnabled(PaidFeature.CommerceTriggers))
        {
            return None;
        }
        var triggers = await _triggers.GetEnabledAsync(ct);
        if (triggers.Count == 0)
        {
            return None;
        }

        var now = Now;
        var rows = await _events.GetForVisitorAsync(visitorId, now - History, MaxHistoryEvents, ct);
        // A visitor with no stored behaviour in the last History window gets no offer and no
        // check-in.
        if (rows.Count == 0)
        {
            return None;
        }
        var events = rows.Select(e => TrackedEvent.Parse(e.Name, e.PropertiesJson, e.OccurredAt)).ToList();
        var lastShown = await _triggers.GetLastShownAsync(visitorId, ct);

        var evaluation = CommerceTriggerRules.Evaluate(
            triggers, events, lastShown, new CommerceTriggerRules.Situation(now, exitIntent, visitStart));

        // Of the visible triggers due, the highest-priority one that can genuinely issue first wins.
        foreach (var trigger in evaluation.Due)
        {
            // Unknown modes yield no code, so they are then skipped by the check below, as is a
            // "list" whose codes have run out.
            var code = trigger.DiscountMode switch
            {
                "static" => trigger.StaticCode,
                "list" => await _triggers.IssueCodeAsync(trigger.TriggerId, visitorId, now, ct),
                _ => null,
            };
            // A code-offer whose code can't be issued cannot run - skip it rather than recording a
            // "shown" it never showed. A no-code offer (`mode: 'none'`) always can run.
            if (trigger.DiscountMode != "none" && string.IsNullOrEmpty(code))
            {
                continue;
            }

            // The gap is clamped to 0-720 hours (30 days, the same as History), so a negative or
            // oversized setting cannot push the cutoff into the future or past the kept history.
            var cooldown = now - TimeSpan.FromHours(Math.Clamp(trigger.MinHoursBetween, 0, 720));
            // The code is issued before the offer is recorded, so a "list" code may be issued for
            // a trigger that then loses here to once-per-visitor or cooldown.
            var recorded = await _triggers.TryRecordOfferAsync(
                trigger.TriggerId, visitorId, trigger.OncePerVisitor, cooldown, now, ct);
            if (!recorded)
            {
                continue;                                      // seen or still cooling off - try the next one
            }

            // The first recorded offer ends the loop; no check-in is returned alongside it.
            return new Answer(
                new Offer(trigger.TriggerId, CommerceTriggerRules.Compose(trigger.Message, code), code, trigger.SenderName, trigger.Department),
                CheckInSeconds: null);
        }

        // Reached when nothing could be both issued and recorded; CheckInSeconds may still be
        // null.
        return new Answer(null, evaluation.CheckInSeconds);
    }

    // --- result types -------------------------------------------------------

    /// <param name="Properties">Raw JSON value (object, or any other shape, in which case it is dropped).</param>
    public sealed record IncomingEvent(string? Name, System.Text.Json.JsonElement? Properties, string? Url, long? AgeMs);

    public sealed record Rejection(int Index, string Error);

    public sealed record IngestResult(int Accepted, IReadOnlyList<Rejection> Rejected, bool Capped);

    public sealed record Offer(int TriggerId, string Message, string? Code, string? SenderName, string? Department);

    /// <param name="Offer">Non-null when a visible offer is due right now.</param>
    /// <param name="CheckInSeconds">Set when only the invisible prompt is still waiting on its delays /
    /// interval - how long the widget should wait before checking in again.</param>
    public sealed record Answer(Offer? Offer, int? CheckInSeconds);
}
