namespace dorlerex.Host.Contract;

// One day cell of the Calendar view: the fixed all-day callouts and the timed
// blocks.
public sealed record CalendarDayView(
    DateOnly Date,
    bool IsToday,
    string Weekday,
    string DayNumber,
    IReadOnlyList<CalendarAllDayView> AllDay,
    IReadOnlyList<CalendarBlockView> Blocks);
