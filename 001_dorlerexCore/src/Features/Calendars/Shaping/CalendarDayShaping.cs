/*
 * Turns a day's calendar events into what the day view draws. PlacedOn picks the day's timed
 * events in the machine's local zone, gives each a column and an overlap figure through
 * OverlapColumns.Assign, and has EventPlacement.Of place each one. TimedOf builds on PlacedOn,
 * turning each placement into a CalendarBlock at the given moment and laying any answer still
 * being sent over the block's own answer. AllDayOf maps the day's all-day events to bands. Nothing
 * is kept between calls; the only shared value is the fixed culture that CalendarDay also uses.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Shared.Data.Entities;
using System.Globalization;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// Shapes the calendar's events into the day the calendar draws. A pure translation: the rules
/// that say which events are on a day, and the maths that place them across it, both live in
/// <see cref="EventDayRule"/> and the events service, so this only turns the result into blocks
/// and all-day bands.
/// </summary>
public static class CalendarDayShaping
{
    /// <summary>
    /// The day's blocks, each with its event alongside it to be clicked by the user.
    /// </summary>
    public static IReadOnlyList<(CalendarEventEntity Event, EventPlace Place)> PlacedOn(
        IEnumerable<CalendarEventEntity> events,
        DateOnly day,
        double hourHeight)
    {
        // Start and End are the keys Assign uses to find overlaps. The column and overlap figure
        // it returns are passed straight to EventPlacement.Of below, together with hourHeight.
        IReadOnlyList<(CalendarEventEntity Event, int Column, int Overlaps)> overlaps = OverlapColumns.Assign(
            EventDayRule.TimedOn(events, day, TimeZoneInfo.Local),
            e => e.Start,
            e => e.End);

        // Keeps the entity beside its place so the caller can act on the clicked event, and keeps
        // the order Assign returned.
        return overlaps
            .Select(item => (
                Event: item.Event,
                Place: EventPlacement.Of(item.Event.Start, item.Event.End, day, TimeZoneInfo.Local, item.Column, item.Overlaps, hourHeight)))
            .ToList();
    }

    /// <summary>
    /// The culture the day is written in, in which the timings and the weekday abbreviation
    /// both are.
    /// </summary>
    public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// The blocks of a day. Knows nothing of the window or of the clock hand, so it is
    /// pure, deterministic and testable without either.
    /// </summary>
    public static IReadOnlyList<CalendarBlock> TimedOf(
        IEnumerable<CalendarEventEntity> events,
        DateOnly day,
        DateTimeOffset now,
        double hourHeight,
        AnswersInFlight inFlight)
    {
        // Runs before any other work, so a null inFlight throws even when there are no events.
        ArgumentNullException.ThrowIfNull(inFlight);

        // The block must exist before the with-copy, because Over is given the block's own answer
        // to replace or keep. ToList fixes the result at call time, so later enumeration does not
        // rerun the query.
        return PlacedOn(events, day, hourHeight)
            .Select(placed => CalendarBlock.Of(placed.Event, placed.Place, now))
            .Select(block => block with { Answer = inFlight.Over(block.EventId, block.Answer) })
            .ToList();
    }

    /// <summary>
    /// The day's bands of all day (or multi-day) events, at the very top of the day's column.
    /// </summary>
    public static IReadOnlyList<CalendarAllDayItem> AllDayOf(
        IEnumerable<CalendarEventEntity> events,
        DateOnly day)
    {
        // TimeZoneInfo.Local decides which events count as all-day on this day, so the answer
        // depends on the machine's zone.
        return EventDayRule.AllDayOn(events, day, TimeZoneInfo.Local)
            .Select(CalendarAllDayItem.Of)
            .ToList();
    }
}
