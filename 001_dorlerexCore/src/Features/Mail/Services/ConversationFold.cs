/*
 * Folds a conversation's messages into one list entry. Collapse sorts the messages newest-first
 * and takes the representative from them. It then uses Fold for the flags, Participants for the
 * names and AvatarSender for the avatar. The separate senders list is read oldest-first, and it
 * alone supplies the names and the avatar. At least one message is required, because with none
 * members[0] throws.
 */
namespace dorlerex.Core.Features.Mail.Services;

using dorlerex.Shared.Data;
using dorlerex.Core.Common.Mail;

/// <summary>
/// A fold of messages into one conversation entry. The folded entry is the newest non-draft
/// member (or the newest member when all are drafts) with the combined values; `Messages` lists
/// the members NEWEST-FIRST: the order a reader wants inside a conversation.
/// </summary>
public static class ConversationFold
{
    public static MailListEntry Collapse(IReadOnlyList<MailListEntry> messages,
        IReadOnlyList<ConversationSender> senders)
    {
        // Messages with equal dates are ordered by PlacementId, highest first, so the order stays
        // stable.
        var members = messages.OrderByDescending(message => message.Date)
            .ThenByDescending(message => message.PlacementId).ToList();
        // Drafts are passed over for the representative, so a reply still being written does not
        // replace the last real message. When every member is a draft, the newest draft is used.
        var newest = members.FirstOrDefault(message => !message.IsDraft) ?? members[0];
        // The with-expression keeps all other values of the representative, such as its subject,
        // and replaces only the combined ones.
        return newest with
        {
            HasAttachments = members.Any(message => message.HasAttachments),
            IsDraft = members.Any(message => message.IsDraft),
            Flags = Fold(members.Select(message => message.Flags)),
            MessageCount = members.Count,
            Participants = string.Join(", ", Participants(senders)),
            AvatarFrom = AvatarSender(senders, newest.From),
            Messages = members
        };
    }

    /// <summary>
    /// Folds the members' flags into one: Read is set only when every member is read; every other
    /// flag is set when any member has it. No members: none.
    /// </summary>
    public static MailMessageFlags Fold(IEnumerable<MailMessageFlags> flags)
    {
        var accumulated = MailMessageFlags.None;
        var readPart = MailMessageFlags.None;
        var first = true;
        foreach (var part in flags)
        {
            accumulated |= part;
            if (first)
            {
                // The first member seeds readPart with only its Read bit. Each later member is
                // ANDed in, so one unread member clears it.
                readPart = part & MailMessageFlags.Seen;
                first = false;
            }
            else
            {
                readPart &= part;
            }
        }

        // `first` still being true means no members were given. For example, Read|Flagged and
        // Flagged give Read|Flagged ORed together, the Read bit is dropped, and the result is
        // Flagged.
        return first ? MailMessageFlags.None : (accumulated & ~MailMessageFlags.Seen) | readPart;
    }

    /// <summary>
    /// Distinct non-empty sender display names in order of first appearance, compared
    /// case-insensitively.
    /// </summary>
    public static IReadOnlyList<string> Participants(IEnumerable<ConversationSender> sendersOldestFirst)
    {
        var names = new List<string>();
        foreach (var sender in sendersOldestFirst)
        {
            var display = SenderNames.Display(sender.From);
            // Senders with an empty display name are skipped. Matching uses the current culture,
            // and the first spelling of a name is kept.
            if (display.Length > 0 &&
                !names.Contains(display, StringComparer.CurrentCultureIgnoreCase))
                names.Add(display);
        }

        return names;
    }

    /// <summary>
    /// The avatar identity: the newest incoming sender, falling back to the given sender when
    /// every message is outgoing.
    /// </summary>
    private static string? AvatarSender(IReadOnlyList<ConversationSender> sendersOldestFirst, string? fallback)
    {
        // Walks backwards from the end of the list, so the newest incoming sender is found first.
        for (var index = sendersOldestFirst.Count - 1; index >= 0; index--)
        {
            if (!sendersOldestFirst[index].IsOutgoing) return sendersOldestFirst[index].From;
        }

        // Collapse passes the representative's own sender here.
        return fallback;
    }
}
