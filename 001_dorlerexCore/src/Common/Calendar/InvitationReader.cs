/*
 * Parses iCalendar text or an already-parsed component into an Invitation. It finds the VEVENT,
 * requires a readable DTSTART, and works out the end from DTEND or DURATION, falling back to the
 * start. METHOD is read from the component that was passed in, while every other property comes
 * from the event. The organiser and each attendee go through ReadParticipant, which drops anyone
 * without a mailto address. Missing text properties become null or empty, and a missing or
 * unparsable SEQUENCE becomes 0, so only a missing event or start time makes Read return null.
 */
using System.Globalization;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Reads an iTIP calendar object — RFC 5545 carrying the RFC 6047 additions — into an <see cref="Invitation"/>.
/// </summary>
/// <remarks>
/// <para>
/// Only the properties an invitation is actually read from are looked at: the event's own components, the
/// iTIP-specific ones (<c>METHOD</c>, <c>RECURRENCE-ID</c>, <c>ATTENDEE</c>) and the handful the reply needs copied
/// (<c>ORGANIZER</c>, <c>UID</c>, <c>SEQUENCE</c>).
/// </para>
/// <para>
/// A calendar that holds no event, or whose event never states a start time, yields nothing rather than an
/// invitation with blank parts: there would be no reply that could be written for it and nothing for a sheet to show.
/// </para>
/// </remarks>
public static class InvitationReader
{
    /// <summary>
    /// Reads a calendar object carried as text.
    /// </summary>
    /// <returns><c>null</c> when the text holds no readable event with a start time.</returns>
    public static Invitation? Read(string text)
    {
        // Any null from parsing is handled by the component overload below.
        return Read(IcsReader.Read(text));
    }

    /// <summary>
    /// Reads a calendar object that has already been parsed.
    /// </summary>
    /// <param name="calendar">The calendar or the event itself; <c>null</c> comes back <c>null</c> like unreadable text.</param>
    public static Invitation? Read(IcsComponent? calendar)
    {
        if (calendar is null)
        {
            return null;
        }

        // The component may be the event itself or the calendar around it.
        var vevent = calendar.Name == "VEVENT" ? calendar : calendar.Child("VEVENT");
        if (vevent is null)
        {
            return null;
        }

        var start = IcsTime.Read(vevent.First("DTSTART"));
        // Without a readable start there is no Invitation, since Start is not nullable and both
        // the end and the sheet's time depend on it.
        if (start is not { } when)
        {
            return null;
        }

        // The end is resolved after the start because a DURATION is added to the start.
        var end = ResolveEnd(vevent, when);

        // The raw RECURRENCE-ID property is stored as RecurrenceId, and its resolved time is
        // stored separately as Occurrence.
        var recurrenceId = vevent.First("RECURRENCE-ID");
        var occurrence = IcsTime.ReadResolved(recurrenceId);
        // When the caller passed the VEVENT itself, calendar and vevent are the same component, so
        // METHOD is looked up on the event.
        var method = ReadMethod(calendar.First("METHOD")?.Value);

        // A missing UID becomes an empty string, and so does a missing or blank SUMMARY, which
        // TitleOf later shows as "(kein Titel)". IsAllDay follows only the form of DTSTART, and
        // IsRecurring is true only when an RRULE is present.
        return new Invitation(
            Method: method,
            Uid: vevent.First("UID")?.Value.Trim() ?? string.Empty,
            RecurrenceId: recurrenceId,
            Occurrence: occurrence?.Value,
            Sequence: ReadSequence(vevent.First("SEQUENCE")?.Value),
            Summary: Text(vevent.First("SUMMARY")) ?? string.Empty,
            Description: Text(vevent.First("DESCRIPTION")),
            Location: Text(vevent.First("LOCATION")),
            Start: when.Value,
            End: end.Value,
            IsAllDay: when.IsDate,
            IsRecurring: vevent.First("RRULE") is not null,
            Organiser: ReadParticipant(vevent.First("ORGANIZER")),
            Attendees: ReadAttendees(vevent));
    }

    /// <summary>
    /// Recognises the method word, case-insensitively.
    /// </summary>
    public static InvitationMethod ReadMethod(string? value)
    {
        // A null value switches on null and gives Unknown; " request " is trimmed and upper-cased
        // to REQUEST.
        return value?.Trim().ToUpperInvariant() switch
        {
            "PUBLISH" => InvitationMethod.Publish,
            "REQUEST" => InvitationMethod.Request,
            "REPLY" => InvitationMethod.Reply,
            "CANCEL" => InvitationMethod.Cancel,
            _ => InvitationMethod.Unknown,
        };
    }

    /// <summary>
    /// Works out when an event ends from its two ways of writing it, defaulting to the start when it gives neither.
    /// </summary>
    private static IcsMoment ResolveEnd(IcsComponent vevent, IcsMoment start)
    {
        // When both are given, DTEND wins over DURATION.
        if (IcsTime.Read(vevent.First("DTEND")) is { } end)
        {
            return end;
        }

        if (IcsTime.ReadDuration(vevent.First("DURATION")?.Value) is { } duration)
        {
            // The with expression keeps the start's other members, such as IsDate, and moves only
            // Value. A start at 10:00 with a ninety-minute duration ends at 11:30.
            return start with { Value = start.Value + duration };
        }

        // With neither DTEND nor DURATION the event has zero length.
        return start;
    }

    /// <summary>
    /// Returns the revision number, defaulting to zero for a number that is missing or not one.
    /// </summary>
    private static int ReadSequence(string? value)
    {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 5 " gives 5
        // and "-1" stays -1, while "abc" or null give 0.
        return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence)
            ? sequence
            : 0;
    }

    /// <summary>
    /// Reads a text property's value, unescaped and trimmed, or <c>null</c> when it was not there or is blank.
    /// </summary>
    /// <remarks>
    /// A title that is one space long is blank after trimming and reads as absent, so that "(kein Titel)" stays the one
    /// way to name an event without one.
    /// </remarks>
    private static string? Text(IcsProperty? property)
    {
        if (property is null)
        {
            return null;
        }

        // The value is unescaped before it is trimmed, so escape sequences are resolved first and
        // only then is surrounding whitespace removed.
        var value = IcsText.Unescape(property.Value).Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Reads every <c>ATTENDEE</c> the event names, in the order the sender wrote them.
    /// </summary>
    private static IReadOnlyList<InvitationParticipant> ReadAttendees(IcsComponent vevent)
    {
        var attendees = new List<InvitationParticipant>();

        // Attendees without a usable mailto address are skipped, and the rest keep their written
        // order.
        foreach (var property in vevent.All("ATTENDEE"))
        {
            if (ReadParticipant(property) is { } attendee)
            {
                attendees.Add(attendee);
            }
        }

        return attendees;
    }

    /// <summary>
    /// Reads one person out of <c>ORGANIZER</c> or <c>ATTENDEE</c>, or <c>null</c> when there is no address to be read
    /// one from.
    /// </summary>
    /// <remarks>
    /// <c>CN</c> and <c>PARTSTAT</c> are the only parameters read here — the rest of a participant's parameters say nothing an
    /// invitation sheet could show.
    /// </remarks>
    private static InvitationParticipant? ReadParticipant(IcsProperty? property)
    {
        // An ORGANIZER whose value is not a mailto address gives a null Organiser, just as an
        // unusable attendee is dropped.
        if (property is null || InvitationParticipant.FromCalendarAddress(property.Value) is not { } address)
        {
            return null;
        }

        // CN is trimmed before it is unescaped. An empty CN becomes a null name, so DisplayName
        // falls back to the address.
        var name = property.Parameter("CN")?.Trim();

        // A missing PARTSTAT reaches InvitationAnswers.Read as null and reads as None.
        return new InvitationParticipant(
            Address: address,
            Name: string.IsNullOrEmpty(name) ? null : IcsText.Unescape(name),
            Answer: InvitationAnswers.Read(property.Parameter("PARTSTAT")));
    }
}
