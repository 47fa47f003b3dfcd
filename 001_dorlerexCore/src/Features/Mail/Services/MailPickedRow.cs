/*
 * Wraps a list entry as a selectable row and marks the rows inside a conversation as children, so
 * that they count as single messages.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What a selection holds: a row as the <em>user</em> sees it, which is not
/// always the thing the verb acts on.
/// </summary>
public sealed record MailPickedRow(MailListEntry Entry, bool IsChild)
    : IMailSelectionRow<MailPickedRow> {
    public int PlacementId => Entry.PlacementId;
    public int FolderId => Entry.FolderId;
    /// <summary>
    /// Only a top-level entry with two or more messages counts as a conversation; a child row never
    /// does.
    /// </summary>
    public bool IsConversation => !IsChild && Entry.MessageCount > 1;

    /// <summary>
    /// Builds a new list on each read, with every child marked IsChild.
    /// </summary>
    public IReadOnlyList<MailPickedRow> Children =>
        [.. Entry.Children.Select(child => new MailPickedRow(child, true))];
}
