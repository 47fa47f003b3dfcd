/*
 * Copies a Google Calendar event onto a local event record, overwriting every mapped field. The
 * short Apply gets start, end and the all-day flag from TimesOf and throws when the event has no
 * start. The long Apply takes those times from the caller. The invitation answer comes from the
 * attendee entry that GoogleAttendeeResolver picks for the reader's addresses, and the meeting
 * link comes from MeetingLink.
 */
using System.Collections.Generic;
using dorlerex.Core.Common.Calendar;
using dorlerex.Shared.Data.Entities;
using Google.Apis.Calendar.v3.Data;

namespace dorlerex.Core.Features.Calendars.Services;

public static class GoogleEventMapping
{
    public static void Apply(Event ev, CalendarEventEntity local, IReadOnlyCollection<string> readerAddresses, bool isPrimaryCalendar)
    {
        var times = TimesOf(ev) ?? throw new InvalidOperationException($"Google returned event {ev.Id} without a start.");
        Apply(ev, local, times.Start, times.End, times.AllDay, readerAddresses, isPrimaryCalendar);
    }

    public static void Apply(Event ev, CalendarEventEntity local, DateTimeOffset start, DateTimeOffset end, bool allDay, IReadOnlyCollection<string> readerAddresses, bool isPrimaryCalendar)
    {
        local.ETag = ev.ETag;
        local.Summary = ev.Summary ?? "(no title)";
        local.Description = ev.Description;
        local.Location = ev.Location;
        local.Status = ev.Status;
        local.HtmlLink = ev.HtmlLink;
        // Match the reader's own address: on a shared calendar its row
        // is someone else's copy of the invitation.
        local.OwnResponse = GoogleAttendeeResolver.PersonOf(ev.Attendees, attendee => attendee.Email, attendee => attendee.Self == true, readerAddresses, isPrimaryCalendar)?.ResponseStatus;
        local.Updated = ev.UpdatedDateTimeOffset;
        local.OrganiserEmail = ev.Organizer?.Email;
        local.OrganiserName = ev.Organizer?.DisplayName;
        // True for a single occurrence, which names its series, and also for a series master,
        // which carries recurrence rules.
        local.IsRecurring = !string.IsNullOrEmpty(ev.RecurringEventId) || ev.Recurrence is { Count: > 0 };
        local.ICalUid = ev.ICalUID;
        local.RecurringEventId = ev.RecurringEventId;
        local.RecurrenceId = GoogleEventTime.Read(ev.OriginalStartTime)?.Value;
        local.MeetingUrl = MeetingLink.Find(ev.ConferenceData?.EntryPoints?.Select(entry => entry.Uri), ev.HangoutLink, ev.Location, ev.Description);
        local.Start = start;
        local.End = end;
        local.IsAllDay = allDay;
    }

    public static (DateTimeOffset Start, DateTimeOffset End, bool AllDay)? TimesOf(Event ev)
    {
        if (GoogleEventTime.Read(ev.Start) is not { } from)
            return null;
        var to = GoogleEventTime.Read(ev.End);
        if (from.IsDate)
        {
            var startDate = from.Value;
            // An all-day event without a date end lasts one day, so a start of 3 May gives an end
            // of 4 May.
            var endDate = to is { IsDate: true } e ? e.Value : from.Value.AddDays(1);
            return (startDate, endDate, true);
        }

        var start = from.Value;
        // A timed event without a time end ends when it starts, so it has zero length.
        var end = to is { IsDate: false } e2 ? e2.Value : from.Value;
        return (start, end, false);
    }
}
