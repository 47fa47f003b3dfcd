/*
 * Pulls a meeting invitation out of a received MIME message. Find walks the body depth first to
 * the first calendar part and the message holding it. TextOf turns that part into text for
 * InvitationReader. Read fills in a missing method from the content type, then pairs the meeting
 * with the reply headers of the carrying message. It yields null when there is no calendar part or
 * no readable invitation.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Finds an invitation in a received message: the part carrying it, the headers a reply must quote,
/// and the method that says what the party taking it does.
///
/// The calendar part is looked for through every multipart and attached message, and the headers
/// a reply quotes are those of the message that directly carries it.
/// </summary>
public static class MessageInvitation
{
    /// <summary>The invitation received in <paramref name="message"/>, or <see langword="null"/>.</summary>
    public static ReceivedInvitation Read(MimeMessage message)
    {
        // The pattern unwraps the nullable tuple and requires both part and carrier to be
        // non-null.
        if (Find(message.Body, message) is not ({ } part, { } carrier))
        {
            return null;
        }

        var meeting = InvitationReader.Read(TextOf(part));

        if (meeting is null)
        {
            return null;
        }

        // Not every sender stamps a method into the calendar; the part's content type names it then.
        return new ReceivedInvitation(
            meeting.Method is not InvitationMethod.Unknown
                ? meeting
                : meeting with { Method = MethodOf(part.ContentType) },
            ReplyHeaders.Of(carrier));
    }

    /// <summary>
    /// Parts are tried in order and the first hit wins. Entering an attached message makes that
    /// inner message the carrier, so reply headers come from the innermost message holding the
    /// part.
    /// </summary>
    private static (MimePart Part, MimeMessage Carrier)? Find(MimeEntity entity, MimeMessage carrier) => entity switch
    {
        Multipart multipart => multipart.Select(part => Find(part, carrier)).FirstOrDefault(found => found is not null),
        MessagePart { Message: { } inner } => Find(inner.Body, inner),
        MimePart part when IsCalendar(part) => (part, carrier),
        _ => null
    };

    /// <summary>
    /// A part counts by type text/calendar or application/ics, or else by a name ending in .ics.
    /// The disposition file name takes precedence over the content-type name.
    /// </summary>
    private static bool IsCalendar(MimePart part) =>
        part.ContentType.IsMimeType("text", "calendar")
        || part.ContentType.IsMimeType("application", "ics")
        || (part.ContentDisposition?.FileName ?? part.ContentType.Name) is { } name
           && name.EndsWith(".ics", StringComparison.OrdinalIgnoreCase);

    private static string TextOf(MimePart part)
    {
        if (part is TextPart text)
        {
            return text.Text;
        }

        // Non-text parts are decoded from their transfer encoding and read as UTF-8. A part with
        // no content gives an empty string.
        using var bytes = new MemoryStream();
        part.Content?.DecodeTo(bytes);

        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static InvitationMethod MethodOf(ContentType contentType) =>
        InvitationReader.ReadMethod(contentType.Parameters["method"]);
}
