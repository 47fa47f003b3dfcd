/*
 * Produces a short preview line from a parsed message. It chooses a body part, writes its encoded
 * content to a buffer, keeps only the first few hundred or few thousand octets, reverses the
 * transfer encoding and passes the bytes to MimeKit's plain or HTML previewer. A charset decode
 * failure is retried once as Latin-1. OfText previews a string directly.
 */
using System.Buffers;
using System.Text;
using MimeKit;
using MimeKit.Text;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// A message's first line, for a message list: plain text from the body part, the
/// plain one where there is one, else the HTML one.
/// </summary>
public static class MessagePreview
{
    // How much of the encoded part is decoded for a preview. HTML gets more: markup
    // and styles can push the first visible text far into the part.
    private const int PlainOctets = 512;

    private const int HtmlOctets = 16384;

    public static string From(MimeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The FIRST plain part is preferred over an HTML alternative.
        TextPart? plain = BodyPart(message, TextFormat.Plain);
        (TextPart? part, TextPreviewer previewer, int octets) = plain is not null
            ? (plain, (TextPreviewer)new PlainTextPreviewer(), PlainOctets)
            : (BodyPart(message, TextFormat.Html), new HtmlTextPreviewer(), HtmlOctets);
        // Covers both a message with no usable body part and a part that has no content.
        if (part?.Content is null)
        {
            // No body part of either format: nothing to preview.
            return string.Empty;
        }

        // Only the head of the part is decoded: the encoded content is capped at a
        // number of octets before decoding, so the previewer's work does not scale
        // with how large the part is.
        FormatOptions options = FormatOptions.Default.Clone();
        options.NewLineFormat = NewLineFormat.Dos;
        using MemoryStream encoded = new();
        // contentOnly writes the part's transfer-encoded body without its headers, so the cap
        // below counts encoded octets rather than characters.
        part.WriteTo(options, encoded, contentOnly: true);
        using MemoryStream content = new(
            encoded.GetBuffer(),
            index: 0,
            count: (int)Math.Min(octets, encoded.Length),
            writable: false);
        using MemoryStream decoded = new();
        new MimeContent(content, part.ContentTransferEncoding).DecodeTo(decoded);

        // DecodeTo leaves the position at the end, so the stream is rewound before the previewer
        // reads it.
        decoded.Position = 0;
        try
        {
            // A part that declares no charset is read as UTF-8.
            return previewer.GetPreviewText(decoded, part.ContentType.Charset ?? "utf-8");
        }
        catch (DecoderFallbackException)
        {
            // Mail from legacy stacks is routinely declared UTF-8 while carrying
            // single-byte text; Latin-1 decodes every byte, which beats having no
            // preview at all.
            decoded.Position = 0;
            return previewer.GetPreviewText(decoded, Encoding.Latin1);
        }
    }

    /// <summary>The preview of text already in hand rather than of a MIME part.</summary>
    public static string OfText(string text) =>
        new PlainTextPreviewer().GetPreviewText(text ?? throw new ArgumentNullException(nameof(text)));

    // The message's body part of a format: a multipart's own pick for that format,
    // or a lone text part of that format that is not an attachment.
    private static TextPart? BodyPart(MimeMessage message, TextFormat format) =>
        message.Body switch
        {
            Multipart multipart
                when multipart.TryGetValue(format, out TextPart? part)
                => part,
            TextPart text when (format == TextFormat.Html ? text.IsHtml : text.IsPlain) && !text.IsAttachment
                => text,
            _ => null,
        };
}
