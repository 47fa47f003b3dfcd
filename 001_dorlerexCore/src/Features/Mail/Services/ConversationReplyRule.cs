/*
 * Chooses which message a reply answers and which messages it quotes, for a conversation listed
 * newest first, given the selected position and the account's own addresses. The search moves from
 * the selection toward older messages and skips drafts. It falls back to own messages only when no
 * other party wrote.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What one message knows about itself, its envelope and whether one of its own accounts sent it.
/// </summary>
public sealed record ReplyCandidate(string From, bool IsOutgoing, bool IsDraft);

/// <summary>
/// Where a reply lands and which earlier messages it quotes, as positions of the candidate list.
/// </summary>
public sealed record ConversationReplyPlan(int SourceIndex, IReadOnlyList<int> QuoteIndices, bool SourceIsOwn);

public static class ConversationReplyRule
{
    /// <summary>
    /// Answers to the latest message from another party at or before the selected one; the messages
    /// from the selected one up to it are quoted. Should there be no message from another party, the
    /// first message beyond drafts becomes the source, or the selected one when there is none.
    /// Draft entries neither source nor quote.
    /// </summary>
    public static ConversationReplyPlan For(IReadOnlyList<ReplyCandidate> newestFirst, int selectedIndex,
                                            IReadOnlyCollection<string>   ownAddresses)
    {
        ArgumentNullException.ThrowIfNull(newestFirst);
        ArgumentNullException.ThrowIfNull(ownAddresses);

        if (newestFirst.Count == 0)
            throw new ArgumentException("A conversation holds at least one message.", nameof(newestFirst));

        ArgumentOutOfRangeException.ThrowIfNegative(selectedIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(selectedIndex, newestFirst.Count);

        // Own addresses are trimmed and compared without regard to case.
        var own = new HashSet<string>(ownAddresses.Select(address => address.Trim()),
                                      StringComparer.OrdinalIgnoreCase);

        var source = -1;

        // The scan stops at the first non-draft message not sent by us. Example: newest first own,
        // draft, other, other with selection 0 gives source 2.
        for (var i = selectedIndex; i < newestFirst.Count && source < 0; i++)
            if (!newestFirst[i].IsDraft && !IsOwn(newestFirst[i], own))
                source = i;

        var sourceIsOwn = source < 0;

        // In the fallback, own, own with selection 0 gives source 0, and the plan is marked own.
        if (sourceIsOwn)
            source = FirstSent(newestFirst, selectedIndex) ?? selectedIndex;

        var quotes = new List<int>();

        // Quotes run from the selection through the source with drafts skipped, so the example
        // above quotes 0 and 2.
        for (var i = selectedIndex; i <= source; i++)
            if (!newestFirst[i].IsDraft)
                quotes.Add(i);

        return new ConversationReplyPlan(source, quotes, sourceIsOwn);
    }

    /// <summary>
    /// The outgoing flag alone is enough; otherwise any address parsed from From that is in the own
    /// set makes the message own.
    /// </summary>
    static bool IsOwn(ReplyCandidate candidate, HashSet<string> ownAddresses)
        => candidate.IsOutgoing || MailAddresses.Parse(candidate.From).Any(address => ownAddresses.Contains(address.Address));

    static int? FirstSent(IReadOnlyList<ReplyCandidate> newestFirst, int from)
    {
        for (var i = from; i < newestFirst.Count; i++)
            if (!newestFirst[i].IsDraft)
                return i;

        return null;
    }
}
