/*
 * Holds one drawn day: its date, whether it is today, the weekday abbreviation in capitals, the
 * day number, and its all-day bands and blocks. Of works out the flag and both strings from the
 * date, so callers pass only the date, today and the two lists.
 */
using dorlerex.Core.Common.Calendar;
using System.Globalization;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// One day of the calendar: the column the calendar draws and the column the teaser looks at.
/// </summary>
public sealed record CalendarDay(
    DateOnly Date,
    bool IsToday,
    string Weekday,
    string DayNumber,
    IReadOnlyList<CalendarAllDayItem> AllDay,
    IReadOnlyList<CalendarBlock> Blocks)
{
    /// <summary>
    /// A day with its weekday and number worked out from the date itself.
    /// </summary>
    public static CalendarDay Of(
        DateOnly date,
        DateOnly today,
        IReadOnlyList<CalendarAllDayItem> allDay,
        IReadOnlyList<CalendarBlock> blocks)
    {
        // IsToday is plain date equality with whatever today the caller passes.
        return new CalendarDay(date, date == today, WeekdayOf(date), DayNumberOf(date), allDay, blocks);
    }

    /// <summary>
    /// The weekday's abbreviation, in capitals.
    /// </summary>
    public static string WeekdayOf(DateOnly date)
    {
        CultureInfo culture = CalendarDayShaping.Culture;
        // Upper-casing uses the same culture as the name, so German casing rules apply.
        return culture.DateTimeFormat.GetAbbreviatedDayName(date.DayOfWeek).ToUpper(culture);
    }

    public static string DayNumberOf(DateOnly date)
    {
        // The day has no padding: the fifth gives "5", not "05".
        return date.Day.ToString(CalendarDayShaping.Culture);
    }
}
