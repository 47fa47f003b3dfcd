namespace dorlerex.Host.Contract;

// A day-cell answer succeeded (or was a no-op): the affected day, refreshed,
// plus the whole grid because the answer may have moved the needs-RSVP rail.
public sealed record CalendarDayAnswer(CalendarDayView Day, CalendarGridView Grid);
