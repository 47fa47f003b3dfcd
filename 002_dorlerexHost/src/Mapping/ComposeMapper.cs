/*
 * Converts compose data between the domain and the contract. ToSeed builds the editor's opening
 * state, ToAnswer and ToSendState report edits and send progress, and ToRequest turns the client's
 * draft back into a domain request. Draft ids leave as "D"-formatted guid text through ToWireId
 * and return through ToDraftId, which DraftsMapper also uses. Enum-like values are written with
 * WireNames, and the seed carries German captions for every editor prompt.
 */
using dorlerex.Core.Features.Mail;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;

namespace dorlerex.Host.Mapping;

/// The compose editor's vocabulary across the wire. Enums cross by their wire names, and a
/// draft id rides as a guid, as text.
public static class ComposeMapper
{
    /// What the client opens from.
    public static Contract.ComposeSeed ToSeed(Core.Features.Mail.Services.ComposeSeed seed)
    {
        ArgumentNullException.ThrowIfNull(seed);
        MailDraft draft = seed.Draft;
        string id = ToWireId(seed.DraftId);
        bool saved = seed.Saved;
        int? accountId = seed.AccountId;
        IEnumerable<ComposeAccount> senders = seed.Senders.Select(sender => new ComposeAccount(sender.AccountId, sender.Address, sender.Signature));
        string mode = WireNames.Of(seed.Mode);
        string badge = ComposeCaptions.Badge(seed.Mode);
        string bodyPlaceholder = ComposeCaptions.BodyPlaceholder(seed.Mode);
        string windowTitle = ComposeCaptions.WindowTitle(seed.Mode, null);
        string to = draft.To;
        string cc = draft.Cc;
        string bcc = draft.Bcc;
        string subject = draft.Subject;
        // Only the seed's WritesHtml flag picks the format; the draft's own Html does not.
        ComposeFormat format = seed.WritesHtml ? ComposeFormat.Html : ComposeFormat.Plain;
        // The editor text is started from both the HTML and the plain body through
        // ComposeDocument, while source keeps the plain body alone.
        string text = ComposeDocument.Start(draft.Html, draft.Body);
        string source = draft.Body;
        IEnumerable<ComposeAttachment> files = seed.Files.Select(file => new ComposeAttachment(file.Path, file.Name, file.MediaType));
        string? inReplyTo = draft.InReplyTo;
        IReadOnlyList<string>? references = draft.References;
        IReadOnlyList<string>? forwarded = draft.ForwardedMessageIds;
        int? answered = draft.AnsweredMessageId;
        string signatureKind = WireNames.Of(seed.SignatureKind);
        string? signature = seed.Signature;
        // The signature value is always the fixed "-- " separator text, whatever signature the
        // seed holds.
        string signatureValue = "-- ";
        string? notice = seed.Notice;
        // ComposeStatusWords is filled positionally, so the caption order must follow its
        // constructor. The quote captions come from QuoteToggle with true and then false, and the
        // three write captions come from ComposeWriteWords.
        ComposeStatusWords words = new(
            ComposeCaptions.QuoteToggle(true),
            ComposeCaptions.QuoteToggle(false),
            ComposeCaptions.QuoteFolded,
            "Wird gesichert...",
            "Wird gesendet...",
            ComposeWriteWords.For(ComposeWrite.Saving),
            ComposeWriteWords.For(ComposeWrite.Sending),
            ComposeWriteWords.For(ComposeWrite.Discarding),
            "Entwurf sichern?",
            "Der Entwurf ist noch nicht gesendet. Soll er im Ordner Entwürfe gesichert oder verworfen werden?",
            "Seit dem letzten Sichern wurde der Entwurf geändert. Verwerfen stellt den zuletzt gesicherten Entwurf wieder her.",
            "Entwurf sichern",
            "Verwerfen",
            "Änderungen verworfen.",
            "Entwurf löschen?",
            "Der gesicherte Entwurf wird im Ordner Entwürfe gelöscht. Das lässt sich nicht zurücknehmen.",
            "Löschen",
            "Dieses Konto gibt es nicht.",
            "Die Signatur ist bearbeitet und bleibt, wie sie ist.");
        return new Contract.ComposeSeed(id, saved, accountId, [.. senders], mode, badge, bodyPlaceholder, windowTitle, to, cc, bcc, subject, format, text, source, [.. files], inReplyTo, references, forwarded, answered, signatureKind, signature, signatureValue, notice, words);
    }

    /// The answer to an edit from the client.
    public static ComposeAnswer ToAnswer(Core.Features.Mail.Services.ComposeOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // An outcome without a draft id answers with a null id rather than an empty string.
        string? id = outcome.DraftId is { } draftId ? ToWireId(draftId) : null;
        string text = outcome.Text;
        return new ComposeAnswer(id, text);
    }

    public static ComposeSendState ToSendState(SendState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        string id = ToWireId(state.DraftId);
        string phase = WireNames.Of(state.Phase);
        string text = state.Text;
        // Rounds up to whole milliseconds, so 1200.3 ms gives 1201 and any positive fraction below
        // one gives 1; zero stays 0.
        int heldMilliseconds = (int)Math.Ceiling(state.Held.TotalMilliseconds);
        return new ComposeSendState(id, phase, text, heldMilliseconds);
    }

    /// The contract's send request, read as the domain's compose request.
    public static Core.Features.Mail.Services.ComposeRequest ToRequest(ComposeDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // HTML is kept only when the client chose the Html format; otherwise it is null, so HTML
        // text sent with a plain-text draft is dropped. The contract's AnsweredPlacementId fills
        // the domain's AnsweredMessageId.
        MailDraft content = new()
        {
            To = draft.To,
            Cc = draft.Cc,
            Bcc = draft.Bcc,
            Subject = draft.Subject,
            Body = draft.Text,
            Html = draft.Format == ComposeFormat.Html ? draft.Html : null,
            InReplyTo = draft.InReplyTo,
            References = draft.References,
            ForwardedMessageIds = draft.ForwardedMessageIds,
            AnsweredMessageId = draft.AnsweredPlacementId,
        };
        // A draft id that is no guid throws ArgumentException here, before any request exists.
        Guid draftId = ToDraftId(draft.DraftId);
        int? accountId = draft.AccountId;
        MailDraft target = content;
        IEnumerable<Core.Features.Mail.Services.ComposeFile> attachments = draft.Attachments.Select(file => new Core.Features.Mail.Services.ComposeFile(file.Path, file.Name, file.MediaType));
        return new Core.Features.Mail.Services.ComposeRequest(draftId, accountId, target, [.. attachments]);
    }

    /// The toolkit's spelling of a draft id.
    public static string ToWireId(Guid draftId) => draftId.ToString("D");

    /// Reads a draft id back; text that is no guid is refused.
    public static Guid ToDraftId(string draftId) =>
        Guid.TryParse(draftId, out Guid id)
            ? id
            : throw new ArgumentException("'" + draftId + "' is no draft id.", nameof(draftId));
}
