/*
 * Flattens one MailListEntry into the values a list row draws and its actions read. Of chooses the
 * shown identity by whether the row is a child, derives initials and hue from that one value,
 * formats the time relative to today, and passes the thread's children, or the entry itself, to
 * ConversationTopFace.Of. Read and flag state come straight from the entry's message flags.
 */
namespace dorlerex.Core.Features.Mail.Services;

using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;

/// <summary>One row's source-agnostic face: everything a list row renders and everything
/// the row's actions read. Two shapes: a plain message (non-null <see cref="SenderHeaders"/>)
/// and a contiguous thread with the participant headline and a message count.</summary>
public sealed record MailRowFace(
    int ThreadId,
    int PlacementId,
    int AccountId,
    int FolderId,
    string Identity,
    string? SenderHeaders,
    string Initials,
    int Hue,
    string Subject,
    string Preview,
    string Time,
    bool Unread,
    bool Flagged,
    bool HasAttachments,
    bool IsDraft,
    string FolderLabel,
    ConversationTopFace Top)
{
    /// <summary>Projects an entry for rendering. <paramref name="isChild"/> marks a message
    /// inside an open conversation: its own sender is the identity.
    /// <see cref="SenderHeadersRule.For"/> decides the display shape. A plain message is a
    /// single-element conversation for <see cref="ConversationTopFace.Of"/> — only the shape
    /// differs, not the data.</summary>
    public static MailRowFace Of(MailListEntry entry, bool isChild, DateTime today)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Child rows use From for the avatar and SenderName as the text, while top-level rows use
        // Avatar and Identity; initials and hue both come from this value, so the letters and
        // colour always match.
        var identity = isChild ? entry.From : entry.Avatar;
        // An entry without children is wrapped as a one-element list, so ConversationTopFace.Of
        // always receives at least one entry.
        IReadOnlyList<MailListEntry> display = entry.Children.Count > 0 ? entry.Children : [entry];
        // Unread is the inverse of the Seen flag, so an entry whose flags lack Seen counts as
        // unread.
        return new MailRowFace(
            entry.ThreadId,
            entry.PlacementId,
            entry.AccountId,
            entry.FolderId,
            isChild ? entry.SenderName : entry.Identity,
            SenderHeadersRule.For(entry, isChild),
            SenderNames.Initials(identity),
            SenderNames.Hue(identity),
            entry.Subject,
            entry.PreviewText,
            MailRows.TimeText(entry.Date, today),
            Unread: !entry.Flags.HasFlag(MailMessageFlags.Seen),
            Flagged: entry.Flags.HasFlag(MailMessageFlags.Flagged),
            entry.HasAttachments,
            entry.IsDraft,
            entry.FolderLabel,
            ConversationTopFace.Of(display));
    }
}
