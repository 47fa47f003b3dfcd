/*
 * Turns a locally kept draft card into the contract's view, writing its id as guid text through
 * ComposeMapper and copying the card's fields as they are.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;

namespace dorlerex.Host.Mapping;

/// The drafts view's cards crossing the wire. A domain card brings its own displays — the
/// attachment icons and their readable sizes — so a remote client shows them without carrying
/// that logic itself.
public static class DraftsMapper
{
    public static LocalDraftView ToView(LocalDraftCard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        string draftId = ComposeMapper.ToWireId(card.DraftId);
        string accountAddress = card.AccountAddress;
        string recipients = card.Recipients;
        string subject = card.Subject;
        string text = card.Text;
        string? html = card.Html;
        // Each file is wrapped in a ComposeAttachment together with the card's ready-made size
        // text and icon key.
        IEnumerable<LocalDraftAttachment> attachments = card.Files.Select(file => new LocalDraftAttachment(new ComposeAttachment(file.File.Path, file.File.Name, file.File.MediaType), file.SizeText, file.IconKey));
        string? time = card.Time;
        string status = card.Status;
        // The delete prompt is fixed German text and, unlike the compose editor's prompt, does not
        // name the Drafts folder.
        const string deleteTitle = "Entwurf löschen?";
        const string deleteBody = "Der Entwurf wird gelöscht. Das lässt sich nicht zurücknehmen.";
        const string deleteAccept = "Löschen";
        return new LocalDraftView(draftId, accountAddress, recipients, subject, text, html, [.. attachments], time, status, deleteTitle, deleteBody, deleteAccept);
    }
}
