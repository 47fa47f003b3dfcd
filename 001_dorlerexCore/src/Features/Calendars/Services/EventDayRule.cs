/*
 * Decides which events touch one local day and splits them into timed and all-day lists. A single
 * overlap predicate is kept as an expression, so database queries and in-memory filtering share
 * the same rule. The private helper gets the day's bounds from LocalDayRule, compiles the
 * predicate and filters the given sequence. The two public lists then keep or drop all-day events,
 * and input order is preserved throughout.
 */
using System.Linq.Expressions;
using dorlerex.Core.Common.Calendar;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// What it spells out for an event to belong to a day — every day
/// the day view draws from shares it, so following less would mean
/// drawing events that do not belong to it.
/// </summary>
public static class EventDayRule
{
    /// <summary>
    /// The events that overlap the stretch given. Kept an expression
    /// so the database translates it — it runs in SQL exactly as the
    /// queries wrote it by hand.
    /// </summary>
    public static Expression<Func<CalendarEventEntity, bool>> Within(DateTimeOffset from, DateTimeOffset until)
    {
        // An event counts when it starts before the span ends and either ends after it begins or
        // starts at or after its beginning; the second clause keeps a zero-length event sitting
        // exactly on the start (Start = End = from), which End > from alone would exclude.
        return e => e.Start < until && (e.End > from || e.Start >= from);
    }

    /// <summary>
    /// The events of a day, in the order the list settled them — the
    /// day view's hour grid shows only these, leaving the all-day
    /// ones to their own band.
    /// </summary>
    public static IReadOnlyList<CalendarEventEntity> TimedOn(
        IEnumerable<CalendarEventEntity> events,
        DateOnly day,
        TimeZoneInfo zone)
    {
        // Only narrows the overlapping set, so the caller's ordering survives into the list.
        return On(events, day, zone).Where(e => !e.IsAllDay).ToList();
    }

    /// <summary>
    /// The all-day events of a day, in the order the list settled
    /// them — the day view draws all of them, not only a few, for
    /// there is room for them all above the hour grid.
    /// </summary>
    public static IReadOnlyList<CalendarEventEntity> AllDayOn(
        IEnumerable<CalendarEventEntity> events,
        DateOnly day,
        TimeZoneInfo zone)
    {
        return On(events, day, zone).Where(e => e.IsAllDay).ToList();
    }

    private static IEnumerable<CalendarEventEntity> On(
        IEnumerable<CalendarEventEntity> events,
        DateOnly day,
        TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(events);

        // The bounds of the day in the given zone come from LocalDayRule, so where a day begins
        // and ends is decided there.
        var (from, until) = LocalDayRule.SpanOf(day, 1, zone);

        // The expression is compiled on every call, which keeps the in-memory test identical to
        // the translated SQL one.
        return events.Where(Within(from, until).Compile());
    }
}
