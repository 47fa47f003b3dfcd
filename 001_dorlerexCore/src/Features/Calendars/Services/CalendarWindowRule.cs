namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// Which mirrored events are kept — those that end within the kept history.
/// </summary>
public static class CalendarWindowRule
{
    /// <summary>An event is kept when it ends no earlier than the history before now.</summary>
    public static bool IsKept(DateTimeOffset end, DateTimeOffset now) => end >= now - History;

    /// <summary>How far back the mirrored events are kept — a year.</summary>
    public static TimeSpan History { get; } = TimeSpan.FromDays(365);
}
