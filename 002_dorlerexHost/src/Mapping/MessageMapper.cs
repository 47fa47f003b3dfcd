/*
 * Projects a core conversation reading into the contract's ConversationView, and turns single
 * rendering pieces (remote-resource state, sanitised HTML and inline parts) into their wire
 * records. ToView walks the cards through ToCard, which sends the sender and every recipient row
 * through ToRecipientRow and hands the invitation and the draft id to their own mappers. Inline
 * part bytes become base64 text, so binary content travels as a plain string. ToScope reads a
 * scope name sent back from the interface through WireNames.Read, so an unknown name throws
 * ArgumentException rather than mapping to some default scope.
 */
using dorlerex.Core.Common.Html;
using dorlerex.Core.Features.Mail.Rendering;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using CardAttachment = dorlerex.Host.Contract.CardAttachment;
using InlinePart = dorlerex.Host.Contract.InlinePart;
using RecipientRow = dorlerex.Host.Contract.RecipientRow;
using RemoteState = dorlerex.Host.Contract.RemoteState;

namespace dorlerex.Host.Mapping;

/// <summary>
/// Carries the open-message surface from core to the contract. Everything here is a projection: the smart constructors of
/// the core types have already run, so no mapper re-checks a rule.
/// </summary>
public static class MessageMapper
{
    /// <summary>
    /// What a conversation reading is, in the wire's own words: the subject, who took part, its count, and one card per
    /// message. The cards arrive in the order the core put them in, so nothing is re-sorted and nothing is dropped.
    /// </summary>
    public static ConversationView ToView(ReadingConversation conversation) => new(
        conversation.Subject,
        conversation.Participants,
        conversation.CountText,
        [.. conversation.Cards.Select(ToCard)]);

    /// <summary>
    /// What the core leaves undecided about one message's remote resources: whether they are allowed, the blocked text and
    /// whether it is shown, and whether the sender can be remembered.
    /// </summary>
    public static RemoteState ToRemote(dorlerex.Core.Features.Mail.Rendering.RemoteState state) => new(
        state.Allowed,
        state.BlockedText,
        state.BlockedTextShown,
        state.CanRememberSender);

    /// <summary>
    /// What the sanitiser produced, reduced to its observable facts: the safe markup itself and whether anything remote was
    /// live.
    /// </summary>
    public static MessageHtml ToHtml(FramedDocument document) =>
        new(document.Html, document.RemoteAllowed);

    /// <summary>
    /// What the floor hands the page for one <c>cid:</c> target, with the bytes as base64 text.
    /// </summary>
    public static InlinePart ToPart(dorlerex.Core.Features.Mail.Rendering.InlinePart part) => new(part.MediaType, Convert.ToBase64String(part.Bytes));

    /// <summary>
    /// Names one holder off the wire, using the one reader the on/once/domain words go through rather than a second copy.
    /// </summary>
    public static RemoteScope ToScope(string name) => WireNames.Read<RemoteScope>(name, "scope");

    /// <summary>
    /// Builds one card field by field in the contract's positional order. The three optional parts
    /// (remote state, invitation and draft id) stay null on the wire when the core card has none,
    /// and each one that is present goes through its own mapper. Attachments are copied one by one
    /// into CardAttachment records with their index, name, size text, icon and preview flag
    /// unchanged, in the core's order.
    /// </summary>
    private static ConversationCard ToCard(ReadingCard card) => new(
        card.PlacementId,
        ToRecipientRow(card.Sender),
        card.SenderWords,
        card.Initials,
        card.Hue,
        card.Time,
        card.RecipientLabel,
        [.. card.Recipients.Select(ToRecipientRow)],
        card.Unread,
        card.Flagged,
        card.Remote is { } remote ? ToRemote(remote) : null,
        [.. card.Attachments.Select(attachment => new CardAttachment(attachment.Index, attachment.Name, attachment.SizeText, attachment.Icon, attachment.HasPreview))],
        card.Invitation is { } invitation ? InvitationMapper.ToLines(invitation) : null,
        card.Status,
        card.ExportFileName,
        card.IsDraft,
        card.DraftId is { } id ? ComposeMapper.ToWireId(id) : null);

    /// <summary>
    /// Keeps the row's label and copies each person as a MailPerson of name and address, in the
    /// core's order; the core and contract rows share the name RecipientRow, hence the fully
    /// qualified parameter type.
    /// </summary>
    private static RecipientRow ToRecipientRow(dorlerex.Core.Features.Mail.Services.RecipientRow row) => new(
        row.Label,
        [.. row.People.Select(person => new MailPerson(person.Name, person.Address))]);
}
