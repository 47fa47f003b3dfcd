namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// A day of events as the calendar draws it: the day itself and the grid the window shows.
/// </summary>
public sealed record CalendarDayShape(
    CalendarDay Day,
    CalendarGrid Grid);
