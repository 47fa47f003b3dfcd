/*
 * Models the message list as one ordered sequence of typed rows, each exposing a Key for keeping
 * selection across refreshes. Of turns a top-level entry into a Message or a Conversation
 * according to its message count, and ChildOf builds the indented rows shown under an open
 * conversation. Heading and LocalDraft rows are plain records built by callers. Each kind prefixes
 * its key differently, so a thread id and a placement id with the same number still give distinct
 * keys.
 */
namespace dorlerex.Core.Features.Mail.Services;

using dorlerex.Core.Common.Lists;

/// <summary>One row of Mail's unified list — the single source of truth for what the list
/// shows and in what order. A grouped conversation arrives as a Conversation row followed by
/// its Message children when opened, so navigation, selection and rendering all walk one
/// sequence and cannot disagree. Rows are constructed in <see cref="Of"/> and
/// <see cref="ChildOf"/>.</summary>
public abstract record MailListRow : IListRow
{
    /// <summary>Stable across refreshes; its prefix tells the row kinds apart.</summary>
    public abstract string Key { get; }

    public static MailListRow Of(MailListEntry entry, bool open, DateTime today)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The face is built as non-child, so the row shows the entry's Identity and Avatar rather
        // than its own sender.
        var face = MailRowFace.Of(entry, isChild: false, today);
        // A MessageCount of 0 or 1 gives a plain Message with Child false; a count of 3 gives a
        // Conversation with Count 3 and the caller's Open state.
        return entry.MessageCount <= 1
            ? new Message(face, false)
            : new Conversation(face, entry.MessageCount, open);
    }

    /// <summary>A message shaped as a child of an open conversation — sender identity in,
    /// indent on — so <see cref="Of"/>'s non-child shape can never mark a child row.</summary>
    public static MailListRow ChildOf(MailListEntry message, DateTime today) =>
        new Message(MailRowFace.Of(message, isChild: true, today), true);

    /// <summary>A date divider, kept in the list so its indices line up with the other rows.</summary>
    public sealed record Heading(DateOnly Day, string Text) : MailListRow
    {
        /// <summary>
        /// The day is formatted invariantly as year-month-day, so the key does not depend on Text
        /// or the display culture.
        /// </summary>
        public override string Key => $"h:{Day:yyyy-MM-dd}";
    }

    /// <summary>A contiguous thread shown as one row, which can be opened to show its
    /// messages. <see cref="Face"/> carries the top message's data.</summary>
    public sealed record Conversation(MailRowFace Face, int Count, bool Open) : MailListRow
    {
        /// <summary>
        /// Keyed by thread only, so toggling Open or a changing Count keeps the same key and the
        /// selection.
        /// </summary>
        public override string Key => $"t:{Face.ThreadId}";
    }

    /// <summary>A single message, standalone or as a child of an open conversation.</summary>
    public sealed record Message(MailRowFace Face, bool Child) : MailListRow
    {
        public override string Key => KeyOf(Face.PlacementId);

        /// <summary>
        /// Public so callers can work out a message row's key from a placement id alone; placement
        /// 42 gives "m:42", the same string Key returns.
        /// </summary>
        public static string KeyOf(int placementId) => $"m:{placementId}";
    }

    /// <summary>A draft held on this computer, shown as a row of its own.</summary>
    public sealed record LocalDraft(LocalDraftFace Face) : MailListRow
    {
        public override string Key => $"d:{Face.DraftId:D}";
    }
}
