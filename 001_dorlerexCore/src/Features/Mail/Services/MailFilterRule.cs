/*
 * Keeps one filter rule in three forms: a plain check for a held row outside any query, a
 * per-placement expression, and a per-thread expression over groups keyed by ThreadId. In every
 * form the held row passes whatever the filter is. Any filter value other than Unread, Attachment
 * or Flagged lets everything through.
 */
using System.Linq.Expressions;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// A mailbox <see cref="MailFilter"/> written once, as a LINQ expression, so the loaded page
/// (what a list shows) and the unloaded rows (what an action would reach) cannot quietly fall
/// out of step — the contract of Roadmap 4.2.
/// </summary>
public static class MailFilterRule
{
    /// <summary>What one placement's own flags satisfy — the rule of <see cref="Predicate"/> for
    /// a row that exists in no expression tree (a <see cref="MailHeldRow"/>).</summary>
    public static bool Matches(MailFilter filter, MailMessageFlags flags, bool hasAttachments, bool isHeld) =>
        isHeld || filter switch
        {
            MailFilter.Unread => (flags & MailMessageFlags.Seen) == 0,
            MailFilter.Attachment => hasAttachments,
            MailFilter.Flagged => (flags & MailMessageFlags.Flagged) != 0,
            _ => true
        };

    /// <summary>Over placements. The held row is passed in as data (its placement id), never
    /// captured: an expression tree is translated per query, and a capture would be frozen.</summary>
    public static Expression<Func<MailFolderMessageEntity, bool>> Predicate(MailFilter filter, MailHeldRow? held)
    {
        // With nothing held, open is null, and comparing a non-null id with it is false, so only
        // the flag test decides.
        int? open = held?.PlacementId;

        return filter switch
        {
            MailFilter.Unread => p => p.Id == open || (p.Flags & MailMessageFlags.Seen) == 0,
            MailFilter.Attachment => p => p.Id == open || p.Message.HasAttachments,
            MailFilter.Flagged => p => p.Id == open || (p.Flags & MailMessageFlags.Flagged) != 0,
            _ => p => true
        };
    }

    /// <summary>Over threads (the conversation group by <c>ThreadId</c>). In thread mode the
    /// filter judges the whole conversation, never one member: a filtered thread keeps every
    /// one of its members — the same principle as <c>ApplicationQueryExtensions.WhereThread</c>.</summary>
    public static Expression<Func<IGrouping<int, MailFolderMessageEntity>, bool>> GroupPredicate(MailFilter filter, MailHeldRow? held)
    {
        // The group key is compared with the held row's ThreadId, so a held message keeps its
        // whole thread in the list.
        int? open = held?.ThreadId;

        // Any one member meeting the test keeps the group: a thread with one unread and four read
        // placements passes Unread.
        return filter switch
        {
            MailFilter.Unread => g => g.Key == open || g.Any(p => (p.Flags & MailMessageFlags.Seen) == 0),
            MailFilter.Attachment => g => g.Key == open || g.Any(p => p.Message.HasAttachments),
            MailFilter.Flagged => g => g.Key == open || g.Any(p => (p.Flags & MailMessageFlags.Flagged) != 0),
            _ => g => true
        };
    }
}
