/*
 * Wraps the reply calendar in a sendable mail message addressed from the attendee to the
 * organiser. The subject and plain body come from InvitationLabels, and the calendar text comes
 * from InvitationReply.Build with the same answer and stamp. Both parts are placed in a
 * multipart/alternative body. Threading headers are added only when the original invitation
 * carried a Message-ID.
 */
using dorlerex.Core.Common.Mail;
using MimeKit;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Builds the reply <em>message</em> — the one iMIP obligation kept:
/// an attendee answers through the organiser's own calendar, not only through
/// the attendance flags.
///
/// <para>
/// Like the cancellation message it is sent, never stored: a reply exists to be
/// delivered, and the only copy a person needs of it is the organiser's inbox.
/// The body repeats the decision in one sentence for a client that does not
/// read <c>text/calendar</c>, which is most of them.
/// </para>
/// </summary>
public static class InvitationReplyMessage
{
    /// <summary>
    /// The reply for <paramref name="meeting"/>, written by <paramref name="attendee"/>
    /// with <paramref name="answer"/> and threaded as a reply to <paramref name="headers"/>.
    /// </summary>
    public static MimeMessage Build(
        Invitation meeting,
        ReplyHeaders headers,
        InvitationParticipant attendee,
        InvitationAnswer answer,
        DateTimeOffset stamp,
        Action<string> refused)
    {
        ArgumentNullException.ThrowIfNull(meeting);
        ArgumentNullException.ThrowIfNull(headers);
        ArgumentNullException.ThrowIfNull(attendee);

        // Unlike the calendar builder, a missing organiser throws here, because there is no
        // recipient to address.
        var organiser = meeting.Organiser
            ?? throw new InvalidOperationException(
                "The invitation names no organiser to answer.");
        var title = InvitationLabels.TitleOf(meeting.Summary);

        // A null subject means the answer has no reply form, so this throws before any MIME part
        // is built.
        var subject = InvitationLabels.ReplySubject(answer, title)
            ?? throw new InvalidOperationException("Not an answer a person can give.");

        var calendar = new TextPart("calendar")
        {
            Text = InvitationReply.Build(meeting, attendee, answer, stamp)
        };
        // The method=REPLY parameter on the Content-Type mirrors METHOD:REPLY inside the calendar
        // text.
        calendar.ContentType.Parameters["method"] = "REPLY";
        calendar.ContentType.Charset = "utf-8";

        // Date uses the same stamp as DTSTAMP, so the mail and its calendar agree on when the
        // answer was given.
        var message = new MimeMessage
        {
            MessageId = MessageIdBuilder.ForSender(attendee.Address),
            Subject = subject,
            Date = stamp,
            Body = new Multipart("alternative")
            {
                new TextPart("plain")
                {
                    // In multipart/alternative the last part is the preferred one. The plain
                    // sentence therefore comes first, and calendar-aware clients pick the
                    // calendar.
                    Text = InvitationLabels.ReplyBody(answer, title)
                },
                calendar
            }
        };

        message.From.Add(new MailboxAddress(attendee.DisplayName, attendee.Address));
        message.To.Add(new MailboxAddress(organiser.DisplayName, organiser.Address));

        // References becomes the original's references with its Message-ID appended. For example,
        // references a and b with id c give a, b, c. refused is handed on unchanged to
        // ThreadingHeaders.Apply.
        if (headers.MessageId is { } inReplyTo)
            ThreadingHeaders.Apply(
                message,
                inReplyTo,
                [.. headers.References, inReplyTo],
                refused);
        return message;
    }
}
