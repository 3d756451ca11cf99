using System;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Util;

/// <summary>
/// Merge: pure half.
///
/// The direction of the verb is the operator's, so it is worth stating once:
/// "I want conversation A added to conversation B" means <c>Apply(target = B,
/// source = A)</c>. B survives, A is resolved and points at B.
/// </summary>
public static class ConversationMergeRules
{
    // Stable refusal codes.
    public const string AlreadyMergedCode = "already_merged";
    public const string SameConversationCode = "same_conversation";

    /// <summary>
    /// <c>null</c> when the merge may proceed, else the refusal.
    /// </summary>
    public static (string Code, string Message)? Refusal(SupportSession target, SupportSession source)
    {
        // This check comes first, so a self-merge reports same_conversation even when the
        // conversation was already merged.
        if (target.SessionId == source.SessionId)
            return (SameConversationCode, "A conversation cannot be merged into itself.");
        if (source.MergedIntoId is { } alreadyIn)
            return (AlreadyMergedCode, $"Conversation #{source.SessionId} was already merged into #{alreadyIn}.");
        if (target.MergedIntoId is { } targetWentTo)
            return (AlreadyMergedCode, $"Conversation #{target.SessionId} was merged into #{targetWentTo}; merge into that one instead.");
        return null;
    }

    /// <summary>
    /// The same person: a known contact on both sides, or - when not both
    /// sides have one - the same customer id.
    /// </summary>
    public static bool SameContact(SupportSession a, SupportSession b)
    {
        // When both sides have a contact id, it alone decides. Matching customer ids do not make
        // different contacts the same person.
        if (a.ContactId is { } ca && b.ContactId is { } cb)
            return ca == cb;
        // A blank customer id never matches, so two sessions without one are not treated as the
        // same person.
        return !string.IsNullOrWhiteSpace(a.CustomerId)
            && string.Equals(a.CustomerId, b.CustomerId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The row-level half of a merge: every tag the source carried is added to
    /// the target while the tag list stays within its length, the later
    /// ActiveTime and the earlier AwaitingReplySince win, contact id and email
    /// are copied over where the target has none, and the source is left
    /// resolved with its MergedInto* fields set. <c>null</c> means it was
    /// applied; otherwise the refusal message comes back.
    /// </summary>
    public static string Apply(SupportSession target, SupportSession source, string actor, DateTime nowUtc)
    {
        // A refused merge returns before anything is written, so neither session is changed.
        if (Refusal(target, source) is (_, var message))
            return message;

        var tags = target.Tags;
        foreach (var tag in SessionTags.Split(source.Tags))
        {
            var merged = SessionTags.Apply(tags, "add", tag);
            // A null result compares false under lifted comparison and the tag is skipped. A tag
            // that would push past 500 is skipped too, and later shorter tags are still tried.
            if (merged?.Length <= 500)
                tags = merged;
        }
        target.Tags = tags;

        if (source.ActiveTime > target.ActiveTime)
            target.ActiveTime = source.ActiveTime;
        // A clock still running on the source is a customer still waiting; the
        // wait began no later than the earlier of the two. A resolved target
        // takes nothing over.
        if (source.AwaitingReplySince is { } sourceWait && ConversationState.EffectiveStatus(target) != "resolved"
            && (target.AwaitingReplySince is null || sourceWait < target.AwaitingReplySince))
            target.AwaitingReplySince = sourceWait;

        target.ContactId ??= source.ContactId;
        if (string.IsNullOrWhiteSpace(target.Email) && !string.IsNullOrWhiteSpace(source.Email))
            target.Email = source.Email;

        // A source that is already resolved keeps its original ResolvedAt.
        if (ConversationState.EffectiveStatus(source) != "resolved")
            source.ResolvedAt = nowUtc;
        source.Status = "resolved";
        source.SnoozedUntil = null;
        source.AwaitingReplySince = null;
        source.MergedIntoId = target.SessionId;
        source.MergedAt = nowUtc;
        // MergedBy holds at most 50 characters, and a longer actor is cut to its first 50.
        source.MergedBy = actor.Length <= 50 ? actor : actor[..50];
        return null;
    }
}
