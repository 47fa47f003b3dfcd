/*
 * Models a Monday-to-Sunday week by its Monday. Containing steps any date back to its Monday, and
 * Shifted moves by whole weeks. The private constructor fills in the ISO week number from that
 * Monday. Range formats the shown span in the given culture, repeating month and year only as far
 * as the two ends differ.
 */
using System.Globalization;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>The Monday-first week a calendar view shows.</summary>
public readonly record struct CalendarWeek
{
    /// <summary>The Monday the week starts with, a local date.</summary>
    public DateOnly Monday { get; }

    /// <summary>The number of the week in its year, per ISO 8601.</summary>
    public int Number { get; }

    /// <summary>The Sunday the week ends with, a local date.</summary>
    public DateOnly Sunday => Monday.AddDays(6);

    /// <summary>The seven local dates of the week, Monday first.</summary>
    public IEnumerable<DateOnly> Days => DaysOf(weekend: true);

    /// <summary>The local dates of the week, Monday first — without the weekend's two, when asked.</summary>
    public IEnumerable<DateOnly> DaysOf(bool weekend) =>
        Enumerable.Range(0, weekend ? 7 : 5).Select(Monday.AddDays);

    /// <summary>The last date of the week, a Friday without the weekend.</summary>
    public DateOnly LastOf(bool weekend) => weekend ? Sunday : Monday.AddDays(4);

    /// <summary>The calendar week the given date is in, Monday first.</summary>
    public static CalendarWeek Containing(DateOnly date) =>
        new(date.AddDays(-DaysSinceMonday(date.DayOfWeek)));

    /// <summary>The week the given number of weeks off this one — negative weeks back.</summary>
    public CalendarWeek Shifted(int weeks) => new(Monday.AddDays(7 * weeks));

    /// <summary>
    /// The given date when it is in the week, otherwise the Monday — so a day stays anywhere the
    /// week is.
    /// </summary>
    public DateOnly DayWithin(DateOnly day) => Containing(day) == this ? day : Monday;

    /// <summary>The inclusive range of the week — for example "8. - 14. juin 2026".</summary>
    public string Range(CultureInfo culture) => Range(culture, weekend: true);

    /// <summary>The inclusive range of the shown days of the week — for example "8. - 12. juin 2026".</summary>
    public string Range(CultureInfo culture, bool weekend)
    {
        ArgumentNullException.ThrowIfNull(culture);

        var last = LastOf(weekend);
        var monday = Monday.ToDateTime(TimeOnly.MinValue);
        var sunday = last.ToDateTime(TimeOnly.MinValue);
        // There are three cases, by where the ends differ. 29 Dec 2025 to 4 Jan 2026 gives two
        // full dates. 29 June to 5 July gives day and month first. 8 to 14 June gives only the day
        // first.
        if (Monday.Year != last.Year)
        {
            return monday.ToString(FullDate, culture) + Separator + sunday.ToString(FullDate, culture);
        }

        if (Monday.Month != last.Month)
        {
            return monday.ToString(DayMonth, culture) + Separator + sunday.ToString(FullDate, culture);
        }

        return monday.ToString(DayDot, culture) + Separator + sunday.ToString(FullDate, culture);
    }

    CalendarWeek(DateOnly monday)
    {
        Monday = monday;
        // The Monday's ISO week is the whole week's, because ISO weeks run Monday to Sunday. For
        // example, Monday 29 Dec 2025 falls in week 1 of 2026.
        Number = ISOWeek.GetWeekOfYear(monday.ToDateTime(TimeOnly.MinValue));
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so Sunday maps to 6 and every other day to its value minus
    /// one. For example, Wednesday (3) gives 2.
    /// </summary>
    static int DaysSinceMonday(DayOfWeek day) => day == DayOfWeek.Sunday ? 6 : (int)day - 1;

    const string DayDot = "d.";
    const string DayMonth = "d. MMMM";
    const string FullDate = "d. MMMM yyyy";
    const string Separator = " - ";
}
