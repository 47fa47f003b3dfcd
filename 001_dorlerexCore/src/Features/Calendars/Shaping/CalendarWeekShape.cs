using dorlerex.Core.Features.Calendars.Services;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// The whole week, shaped for drawing: its days, its heading data, and the
/// grid the gutter and the hour bands are drawn over.
/// </summary>
/// <param name="Week">The Monday-starting week.</param>
/// <param name="Number">The week's ISO number.</param>
/// <param name="Range">The drawn range, e.g. <c>“15 May to 21 May”</c>.</param>
/// <param name="Weekend">Whether the grid carries Saturday and Sunday.</param>
/// <param name="Days">The week's days, Monday first.</param>
/// <param name="Grid">The timetable grid, scrolled to the configured day start.</param>
public sealed record CalendarWeekShape(
    CalendarWeek Week,
    int Number,
    string Range,
    bool Weekend,
    IReadOnlyList<CalendarDay> Days,
    CalendarGrid Grid);
