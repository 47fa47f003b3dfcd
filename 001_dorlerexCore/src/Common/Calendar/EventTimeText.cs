/*
 * Builds German-style date text for an event in the machine's local time zone, taking day and
 * month names from the given culture. Timed events get a day label and an HH:mm range, and all-day
 * events get a single day or a first-to-last-day span.
 */
using System.Globalization;

namespace dorlerex.Core.Common.Calendar;

/// <summary>The displayed words for when an event is, in local time.</summary>
public static class EventTimeText
{
    public static string DayLabel(DateTimeOffset moment, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        return moment.LocalDateTime.ToString("dddd, d. MMMM yyyy", culture);
    }

    public static string TimeRange(DateTimeOffset start, DateTimeOffset end, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        return start.LocalDateTime.ToString("HH:mm", culture) + " - " + end.LocalDateTime.ToString("HH:mm", culture);
    }

    public static string Full(DateTimeOffset start, DateTimeOffset end, bool isAllDay, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        if (!isAllDay) return DayLabel(start, culture) + ", " + TimeRange(start, end, culture);

        // A one-day event's end is the next day's midnight — it runs through its one day still.
        var lastDay = end.LocalDateTime.Date.AddDays(-1);
        // For example, a start on the 3rd with its end at the 5th's midnight gives the 4th as last
        // day and a 3rd-to-4th span, while an end at the 4th's midnight gives the single-day
        // wording.
        return lastDay <= start.LocalDateTime.Date
            ? DayLabel(start, culture) + ", ganztägig"
            : DayLabel(start, culture) + " bis " + lastDay.ToString("dddd, d. MMMM yyyy", culture);
    }
}
