using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Util;

/// <summary>
/// The rules for folding one conversation into another, kept pure: which
/// conversations may merge and what stays pointing where after.
/// </summary>
public static class ConversationMergeRules
{
    public const string AlreadyMergedCode = "already_merged";
    public const string SameConversationCode = "same_conversation";

    /// <summary>
    /// Why the two conversations may not be merged, or null when the merge is
    /// allowed. Read it against the *current* (tracked) rows, not the detail
    /// page the agent had open - that is the point of re-checking inside the
    /// transaction.
    /// </summary>
    public static (string Code, string Reason)? Refusal(SupportSession target, SupportSession source)
    {
        if (target.SessionId == source.SessionId)
            return (SameConversationCode, "A conversation cannot be merged into itself.");
        if (source.MergedIntoId is { } folded)
            return (AlreadyMergedCode, $"Conversation #{source.SessionId} was already merged into #{folded}.");
        if (target.MergedIntoId is { } final)
            return (AlreadyMergedCode, $"Conversation #{target.SessionId} was merged into #{final}; merge into that one instead.");
        return null;
    }

    /// <summary>
    /// Same known contact when both rows carry one, otherwise the same customer
    /// key. A blank customer key never matches.
    /// </summary>
    public static bool SameContact(SupportSession a, SupportSession b)
    {
        // Contact ids decide only when both rows have one; otherwise matching falls back to the
        // customer key.
        if (a.ContactId is { } ai && b.ContactId is { } bi)
            return ai == bi;
        // Only a's key is tested for blank, so a blank key on a alone never matches, and a blank b
        // cannot equal a non-blank a.
        return !string.IsNullOrWhiteSpace(a.CustomerId)
            && string.Equals(a.CustomerId, b.CustomerId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mutates both rows in place: target folds source's tags and earliest reply
    /// debt in, source closes and points at target, and a reply still standing
    /// carries onto target's timer when target is still open. Null on
    /// success; the refusal reason otherwise (nothing written).
    /// </summary>
    public static string? Apply(SupportSession target, SupportSession source, string actor, DateTime nowUtc)
    {
        // Refusal runs first, so a refused merge returns before any field on either row is
        // touched.
        if (Refusal(target, source) is { } refused) return refused.Reason;

        // Tags union: each of the source's tags is added to the target in turn;
        // one that would push the union past 500 characters is skipped.
        var tags = target.Tags;
        foreach (var tag in SessionTags.Split(source.Tags))
        {
            var next = SessionTags.Apply(tags, "add", tag);
            // A null result fails this comparison and is skipped like an oversized one, so tags
            // keeps the last value that fit.
            if (next?.Length <= 500) tags = next;
        }

        target.Tags = tags;
        // ActiveTime on target becomes the later of the two rows' values.
        if (source.ActiveTime > target.ActiveTime) target.ActiveTime = source.ActiveTime;

        // Keep the earlier reply wait: hang the source's on target when target
        // is still open and not already waiting since an earlier time.
        if (source.AwaitingReplySince is { } sourceWait
            && ConversationState.EffectiveStatus(target) != ConversationState.Resolved
            && (target.AwaitingReplySince is null || sourceWait < target.AwaitingReplySince))
        {
            target.AwaitingReplySince = sourceWait;
        }

        // Contact and email are filled only where target has none; a value target already holds is
        // never overwritten.
        target.ContactId ??= source.ContactId;
        if (string.IsNullOrWhiteSpace(target.Email) && !string.IsNullOrWhiteSpace(source.Email))
            target.Email = source.Email;

        // Close the source: resolved wins over a snooze.
        if (ConversationState.EffectiveStatus(source) != ConversationState.Resolved)
            source.ResolvedAt = nowUtc;
        // The source's status, snooze and reply wait are cleared even when it was already
        // resolved, so a snoozed source ends up resolved.
        source.Status = ConversationState.Resolved;
        source.SnoozedUntil = null;
        source.AwaitingReplySince = null;

        source.MergedIntoId = target.SessionId;
        source.MergedAt = nowUtc;
        // MergedBy is cut to 50 characters; a null actor would throw here after the rows above
        // were already changed.
        source.MergedBy = actor.Length <= 50 ? actor : actor[..50];
        return null;
    }
}
