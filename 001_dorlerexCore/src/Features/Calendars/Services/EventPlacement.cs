/*
 * Converts an event's start and end into a vertical offset, a height and a horizontal share of the
 * day view's hour grid. Of first clips the event to the drawn local day through HoursOfDay,
 * converting each end to the viewer's zone. It then scales those hours by hourHeight and splits
 * the width evenly across columnCount. TopOf reuses the same hour clamp to give the screen's
 * opening scroll position. Choosing each event's column is left to the caller; this code only
 * turns a column index into a fraction.
 */
using dorlerex.Core.Common.Calendar;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// Where an event sits on the day that is drawn — a column between
/// the fixed side margins and with events that share a time sharing
/// it, for there is nowhere else to put one.
/// </summary>
public readonly record struct EventPlace(double Top, double Height, double LeftFraction, double WidthFraction);

/// <summary>
/// Turns an event's time-of-day into a position in the hour grid.
/// </summary>
public static class EventPlacement
{
    /// <summary>
    /// The shortest an event is drawn, whatever it lasts — enough room
    /// for its title to stand rather than be sliced off the first line
    /// of.
    /// </summary>
    public const double MinimumHeight = 24;

    /// <summary>
    /// The gap an event keeps below its end, so two of them a moment
    /// apart are told apart rather than one fast against the other.
    /// </summary>
    public const double BottomGap = 4;

    /// <summary>
    /// Where and how wide an event sits on the day being drawn, given a
    /// column it has been put in and how many events stand at once — the
    /// hour grid's width is shared between them left to right.
    /// </summary>
    public static EventPlace Of(DateTimeOffset start, DateTimeOffset end, DateOnly day, TimeZoneInfo zone, int column, int columnCount, double hourHeight)
    {
        var (startHour, endHour) = HoursOfDay(start, end, day, zone);

        // A zero or negative column count is treated as one, so the division below never produces
        // an infinite or negative width.
        var effectiveColumnCount = Math.Max(1, columnCount);
        // Three columns give 1/3 each, and column 2 then starts at 2/3.
        var widthFraction = 1.0 / effectiveColumnCount;

        // Height subtracts BottomGap before applying the floor: a 15-minute event at hourHeight 60
        // gives 15 - 4 = 11, raised to MinimumHeight 24. The column index is clamped so an
        // out-of-range value still lands inside the grid.
        return new EventPlace(
            Top: startHour * hourHeight,
            Height: Math.Max(MinimumHeight, (endHour - startHour) * hourHeight - BottomGap),
            LeftFraction: Math.Clamp(column, 0, effectiveColumnCount - 1) * widthFraction,
            WidthFraction: widthFraction);
    }

    /// <summary>
    /// The height down the hour grid a moment of the day falls — the
    /// scroll position the screen opens on, so the day does not start
    /// from its top.
    /// </summary>
    public static double TopOf(TimeSpan timeOfDay, double hourHeight) =>
        HoursWithinDay(timeOfDay) * hourHeight;

    /// <summary>
    /// How far into his day a time of day is, kept inside the day
    /// itself.
    /// </summary>
    private static double HoursWithinDay(TimeSpan time) =>
        Math.Clamp(time.TotalHours, 0, MinimumHeight);

    /// <summary>
    /// How far into his own day a moment is, in his own reckoning of
    /// its zone.
    /// </summary>
    private static double ClockHours(DateTimeOffset moment, TimeZoneInfo zone) =>
        // Converted, not taken as written — an event is stored in the
        // zone it was made in, and the day has to be drawn in how he
        // reads the clock now; the hours of the two only agree when
        // the two agree.
        HoursWithinDay(TimeZoneInfo.ConvertTime(moment, zone).TimeOfDay);

    /// <summary>
    /// Where the part of an event that falls on the day being drawn
    /// starts and stops, in hours since midnight — an event that began
    /// an earlier day stands at its top margin, one that runs into the
    /// next stands to its bottom one, and is kept long enough to be
    /// seen.
    /// </summary>
    private static (double StartHour, double EndHour) HoursOfDay(DateTimeOffset start, DateTimeOffset end, DateOnly day, TimeZoneInfo zone)
    {
        // The day's bounds in the viewer's zone decide whether either end is cut off.
        var (from, until) = LocalDayRule.SpanOf(day, 1, zone);

        // An event that starts at or before the day begins is pinned to hour 0; otherwise its
        // start is converted and read as hours since midnight, so 09:30 gives 9.5.
        var startHour = start <= from ? 0 : ClockHours(start, zone);
        // An event that ends at or after the day ends takes MinimumHeight as its end hour;
        // otherwise its converted end time is used.
        var endHour = end >= until ? MinimumHeight : ClockHours(end, zone);

        // When the end is not after the start, for example a zero-length event, the end becomes
        // start plus half an hour, capped at MinimumHeight; a start of 10 gives an end of 10.5.
        return endHour <= startHour
            ? (startHour, Math.Min(MinimumHeight, startHour + 0.5))
            : (startHour, endHour);
    }
}
