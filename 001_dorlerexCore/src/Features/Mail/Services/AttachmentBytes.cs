using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>writes an attached part's decoded content.</summary>
/// <remarks>
///     A part's content is written decoded, not in its transfer encoding, so a base64 file comes out as
///     the file itself. An attached message is written as the message.
///     <para>A part of any other kind, or one without content, is written as it stands.
///     </para>
/// </remarks>
public static class AttachmentBytes
{
    public static async Task WriteAsync(MailAttachment attachment, Stream into, CancellationToken cancellationToken = default)
    {
        if (attachment.Part is MimePart { Content: { } content })
        {
            await content.DecodeToAsync(into, cancellationToken);
            return;
        }

        if (attachment.Part is MessagePart { Message: { } message })
        {
            await message.WriteToAsync(into, cancellationToken);
            return;
        }

        await attachment.Part.WriteToAsync(into, cancellationToken);
    }
}
