/*
 * Reads a stored calendar event into an EventDraft for the form's time zone. Timed events are only
 * converted into that zone. For all-day events the exclusive end becomes the last day covered,
 * both days are taken through LocalDayRule, and each day is set to its local start.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars;

/// <summary>
/// A calendar event read back out of a form for editing: its dates in the zone the form shows, already settled on the day the
/// writing convention owns — a stored all-day appointment carries exclusive boundaries, and showing those raw moves it a day.
/// </summary>
public sealed record EventDraft(
    string Summary,
    DateTimeOffset Start,
    DateTimeOffset End,
    bool IsAllDay,
    string? Description = null,
    string? Location = null)
{
    public static EventDraft From(CalendarEventEntity ev, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(ev);
        ArgumentNullException.ThrowIfNull(zone);

        // Timed events keep their exact instants, only shifted into the zone.
        if (!ev.IsAllDay)
            return new(ev.Summary, TimeZoneInfo.ConvertTime(ev.Start, zone), TimeZoneInfo.ConvertTime(ev.End, zone), false, ev.Description, ev.Location);

        // The first day it covers, and the last one back out of the exclusive end — never an end before the start.
        DateOnly first = LocalDayRule.DayOf(ev.Start, zone);
        // A one-day event whose stored end is the start of the following day gives last equal to
        // first, so the form shows a single day.
        DateOnly last = LocalDayRule.DayOf(ev.End, zone).AddDays(-1);
        // If the end's day is not after the start's day, as with a zero-length event, last would
        // fall before first; the draft then shows the first day.
        DateOnly shown = last < first ? first : last;

        // End holds the start of the last shown day, not the exclusive stored end.
        return new(ev.Summary, LocalDayRule.StartOf(first, zone), LocalDayRule.StartOf(shown, zone), true, ev.Description, ev.Location);
    }
}
