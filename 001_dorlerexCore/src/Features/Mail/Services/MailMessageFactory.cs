/*
 * Builds a MimeKit message from a composer draft: sender, Message-Id, recipients and subject
 * first, then a body, then threading and forwarding headers. The body is plain text alone, or a
 * plain/HTML alternative when the draft has HTML. That body is wrapped in multipart/related when
 * the HTML yielded embedded images, and in multipart/mixed when files are attached. Build takes
 * the Message-Id from its caller. BuildDraft reuses a saved draft's id when there is one, and
 * otherwise makes a new one from the sender address.
 */
using MimeKit;
using dorlerex.Core.Common.Files;
using dorlerex.Core.Common.Mail;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Turns a composer draft into the MIME the outbox will store: From the account, To and Cc parsed
/// into addresses, the threading headers attached, and the rich body — when there is one — carried
/// as a text alternative beside it so a plain client is not left with markup.
/// </summary>
public static class MailMessageFactory
{
    /// <summary>
    /// The header that names the stored messages this one forwards, each id in angle brackets.
    /// </summary>
    public const string ForwardedMessageIdHeader = "X-Forwarded-Message-Id";

    /// <summary>
    /// The caller supplies messageId, and it is used unchanged. The refused callback is handed on
    /// to ThreadingHeaders.Apply.
    /// </summary>
    public static MimeMessage Build(
        MailDraft draft,
        string displayName,
        string fromAddress,
        string messageId,
        Action<string> refused)
    {
        return Compose(draft, displayName, fromAddress, messageId, refused);
    }

    public static MimeMessage BuildDraft(
        MailDraft draft,
        string displayName,
        string fromAddress,
        SavedDraft? replacing,
        Action<string> refused)
    {
        // A saved draft whose MessageId is null or empty fails the pattern, so it gets a new id
        // just like a draft that was never saved.
        return Compose(
            draft,
            displayName,
            fromAddress,
            replacing is { MessageId.Length: > 0 } saved ? saved.MessageId : MessageIdBuilder.ForSender(fromAddress),
            refused);
    }

    static MimeMessage Compose(
        MailDraft draft,
        string displayName,
        string fromAddress,
        string messageId,
        Action<string> refused)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(displayName, fromAddress));
        message.MessageId = messageId;

        // Empty or whitespace-only recipients are skipped. Other text goes to
        // InternetAddressList.Parse, which throws a ParseException on input it cannot read.
        if (!string.IsNullOrWhiteSpace(draft.To))
        {
            message.To.AddRange(InternetAddressList.Parse(draft.To));
        }

        if (!string.IsNullOrWhiteSpace(draft.Cc))
        {
            message.Cc.AddRange(InternetAddressList.Parse(draft.Cc));
        }

        message.Subject = draft.Subject;
        // The nesting runs alternative, then related, then mixed. For example, HTML with one image
        // and two files gives mixed{related{alternative{plain, html}, image}, file, file}.
        message.Body = WithAttachments(BodyOf(draft, fromAddress), draft.Attachments);

        ThreadingHeaders.Apply(message, draft.InReplyTo, draft.References, refused);

        // Which stored messages this one forwards, space-separated in one header.
        if (draft.ForwardedMessageIds.Count > 0)
        {
            // For example, ids a@x and b@y give the header value "<a@x> <b@y>".
            message.Headers.Add(ForwardedMessageIdHeader,
                string.Join(' ', draft.ForwardedMessageIds.Select(id => $"<{id}>")));
        }

        return message;
    }

    static MimeEntity BodyOf(MailDraft draft, string fromAddress)
    {
        string? html = draft.Html;

        // A null or empty Html yields a single text/plain part holding draft.Body. Whitespace-only
        // HTML still counts as rich.
        if (html is not { Length: > 0 })
        {
            return new TextPart("plain") { Text = draft.Body };
        }

        (string assembled, IReadOnlyList<InlineImage> embedded) = InlineImages.Extract(
            html,
            MessageIdBuilder.DomainOf(fromAddress) ?? "k-mail.local");
        // Extract is given the sender's domain, or k-mail.local when none can be taken from the
        // address. The plain alternative is built from draft.Body and the HTML as Extract returned
        // it, not the original markup.
        string plain = PlainTextBody.Of(draft.Body, assembled);

        // In multipart/alternative the last part is the preferred one, so the HTML follows the
        // plain text and HTML-capable readers show it.
        var alternative = new MultipartAlternative
        {
            new TextPart("plain") { Text = plain },
            new TextPart("html") { Text = assembled }
        };

        // The body is wrapped in multipart/related only when Extract returned images, so it stays
        // unwrapped otherwise.
        return embedded.Count == 0 ? alternative : WithImages(alternative, embedded);
    }

    /// <summary>
    /// Images the editor embedded travel with the message: a <c>multipart/related</c> keeps each as
    /// a part the body addresses by <c>Content-ID</c>, rather than a pasted <c>data:</c> URI.
    /// </summary>
    static MimeEntity WithImages(MimeEntity body, IReadOnlyList<InlineImage> images)
    {
        var related = new MultipartRelated { body };
        // Numbering starts at 1 through the pre-increment, so the first image/png becomes
        // bild-1.png and the second bild-2.png.
        int number = 0;

        foreach (InlineImage image in images)
        {
            var part = new MimePart(image.MediaType)
            {
                // The bytes are the raw image, not yet encoded.
                Content = new MimeContent(new MemoryStream(image.Bytes), ContentEncoding.Default),
                ContentId = image.ContentId,
                ContentDisposition = new ContentDisposition(ContentDisposition.Inline)
                {
                    FileName = $"bild-{++number}{Extension(image.MediaType)}"
                },

                // No content-transfer-encoding at all means 7bit, which a binary body does not fit;
                // base64 costs a third more bytes and is what nearly every sender actually uses.
                ContentTransferEncoding = ContentEncoding.Base64
            };

            related.Add(part);
        }

        return related;
    }

    /// <summary>
    /// The body stays what it was and the files ride next to it in a <c>multipart/mixed</c> as
    /// ordinary attachments. With no files the body is returned as it is.
    /// </summary>
    static MimeEntity WithAttachments(MimeEntity body, IReadOnlyList<PickedFile> attachments)
    {
        // With no attachments, no multipart/mixed layer is added.
        if (attachments.Count == 0)
        {
            return body;
        }

        var mixed = new Multipart("mixed") { body };

        foreach (PickedFile file in attachments)
        {
            mixed.Add(new MimePart(file.MediaType)
            {
                Content = new MimeContent(new MemoryStream(file.Bytes), ContentEncoding.Default),

                // The picker's name is the attachment's file name.
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment)
                {
                    FileName = file.Name
                },

                ContentTransferEncoding = ContentEncoding.Base64
            });
        }

        return mixed;
    }

    static string Extension(string mediaType)
    {
        // Lowercasing first makes IMAGE/PNG match as well. Any type not listed gets .img.
        return mediaType.ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            "image/webp" => ".webp",
            _ => ".img"
        };
    }
}
