using dorlerex.Core.Features.Calendars.Services;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// The timetable grid a week or day is drawn over — the settled vertical
/// scroll position (the canvas origin shows the hour the grid's single scroll
/// opens at) and its hour bands in the user's clock.
/// </summary>
/// <param name="OpenTop">The opening origin, in pixels.</param>
/// <param name="Bands">The hour bands, as the clock shows them.</param>
public sealed record CalendarGrid(double OpenTop, IReadOnlyList<string> Bands)
{
    /// <summary>
    /// Shapes the grid for the configured stored day start and hourly height.
    /// </summary>
    /// <param name="storedDayStart">The configured <c>calendar.view.daystart</c> value.</param>
    /// <param name="hourHeight">The hourly height, in pixels.</param>
    /// <returns>The grid ready to draw over.</returns>
    public static CalendarGrid For(int storedDayStart, double hourHeight) => new(
        DayStartRule.Hour(storedDayStart) * hourHeight,
        HourBands.LabelsOfDay(CalendarDayShaping.Culture));
}
