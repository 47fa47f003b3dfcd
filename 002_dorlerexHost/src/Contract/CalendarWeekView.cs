/*
 * Immutable record carrying one calendar week's number, range, weekend flag, days and grid.
 */
namespace dorlerex.Host.Contract;

public sealed record CalendarWeekView(int Number, string Range, bool Weekend, IReadOnlyList<CalendarDayView> Days, CalendarGridView Grid);
