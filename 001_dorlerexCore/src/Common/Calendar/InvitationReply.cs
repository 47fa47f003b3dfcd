/*
 * Writes the iCalendar REPLY text for one answer to one meeting. Build checks its inputs, turns
 * the answer into a PARTSTAT value, then sends every property through a single IcsWriter chain:
 * the calendar header, the event's identity, its timing, the organiser, the summary and finally
 * the attendee. WriteWhen adds to that same writer, and CommonName supplies the parameter arrays.
 * Each Begin must be matched by an End, and the text is read only after both End calls have run.
 */
using System.Globalization;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Builds the <c>text/calendar</c> an invitee sends back when they answer —
/// the <c>METHOD:REPLY</c> of RFC 5546 §3.2.3,
/// the only iMIP message k-mail will send.
///
/// <para>
/// A reply carries the <em>same</em> <c>UID</c>, <c>SEQUENCE</c>, <c>ORGANIZER</c>
/// and <c>RECURRENCE-ID</c> the request did, so the organiser matches it to
/// their copy; it names the invitee as its one <c>ATTENDEE</c>, with the answer
/// in <c>PARTSTAT</c>; and it brings no date forward, because refusing to guess
/// dates is a rule of this codebase. <see cref="Invitation.Parse"/> reads it
/// back unchanged — the two have to agree, and the tests pin that they do.
/// </para>
/// </summary>
public static class InvitationReply
{
    private const string ProductId = "-//dorlerex//dorlerex//DE";

    /// <summary>The reply calendar for <paramref name="answer"/>, written at
    /// <paramref name="stamp"/>.</summary>
    public static string Build(
        Invitation meeting,
        InvitationParticipant attendee,
        InvitationAnswer answer,
        DateTimeOffset stamp)
    {
        ArgumentNullException.ThrowIfNull(meeting);
        ArgumentNullException.ThrowIfNull(attendee);

        // ToPartStat yields null for an answer that has no PARTSTAT value. That case throws before
        // the writer exists, so a half-built calendar is never returned.
        var partStat = InvitationAnswers.ToPartStat(answer)
            ?? throw new ArgumentOutOfRangeException(
                nameof(answer), answer, "Not an answer a person can give.");

        var writer = new IcsWriter()
            .Begin("VCALENDAR")
            .Property("VERSION", "2.0")
            .Property("PRODID", ProductId)
            .Property("METHOD", "REPLY")
            .Begin("VEVENT")
            .Property("UID", meeting.Uid);

        // RECURRENCE-ID is copied together with all of its parameters, so a reply about one
        // occurrence of a series points at that occurrence. A single event has none, and the line
        // is left out.
        if (meeting.RecurrenceId is { } recurrenceId)
            writer.Property(
                "RECURRENCE-ID", recurrenceId.Value,
                [.. recurrenceId.Parameters.Select(parameter =>
                    (parameter.Key, parameter.Value))]);

        // SEQUENCE repeats the request's number, formatted with the invariant culture so locale
        // settings cannot change the digits. DTSTAMP is the moment of answering, written in UTC.
        writer
            .Property("SEQUENCE", meeting.Sequence.ToString(CultureInfo.InvariantCulture))
            .Property("DTSTAMP", IcsTime.WriteUtc(stamp));

        WriteWhen(writer, meeting);

        // With no organiser, the ORGANIZER line is simply left out here rather than failing.
        if (meeting.Organiser is { } organiser)
            writer.Property("ORGANIZER", organiser.CalendarAddress, CommonName(organiser));

        // IcsText.Escape runs only for a non-empty summary. Null or empty gives null, which
        // PropertyIfAny is passed in place of a value.
        writer
            // A reply without the subject is still a reply — the organiser
            // matches it on UID, not on what it is called.
            .PropertyIfAny(
                "SUMMARY",
                meeting.Summary is { Length: > 0 } summary
                    ? IcsText.Escape(meeting.Summary) : null)
            .Property(
                "ATTENDEE",
                attendee.CalendarAddress,
                [("PARTSTAT", partStat), .. CommonName(attendee)])
            .End("VEVENT")
            .End("VCALENDAR");

        // Read only after both End calls, so the VEVENT and VCALENDAR blocks are closed in the
        // text.
        return writer.ToString();
    }

    /// <summary>The when of the occurrence the reply is about — the day on the
    /// all-day lane, the instants on the rest, as the organiser's copy has it.</summary>
    private static void WriteWhen(IcsWriter writer, Invitation meeting)
    {
        // Both branches echo the meeting's own Start and End and compute no new date. All-day
        // events become VALUE=DATE days; timed events become UTC instants.
        if (meeting.IsAllDay)
        {
            writer
                .Property("DTSTART", IcsTime.WriteDate(meeting.Start), [("VALUE", "DATE")])
                .Property("DTEND", IcsTime.WriteDate(meeting.End), [("VALUE", "DATE")]);
            return;
        }

        writer
            .Property("DTSTART", IcsTime.WriteUtc(meeting.Start))
            .Property("DTEND", IcsTime.WriteUtc(meeting.End));
    }

    /// <summary>The display name, when there is one, as a parameter.</summary>
    private static (string Name, string Value)[] CommonName(InvitationParticipant participant) =>
        string.IsNullOrWhiteSpace(participant.Name)
            ? []
            : [("CN", participant.Name!)];
}
