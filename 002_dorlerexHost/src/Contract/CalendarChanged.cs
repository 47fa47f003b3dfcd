namespace dorlerex.Host.Contract;

// A calendar mutation succeeded. The shell re-pulls the week.
public sealed record CalendarChanged;
