namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// Where the day starts on a calendar's timeline — the one hour a user's setting may choose, and the
/// one an hour out of range falls back to rather than fail the next open of the calendar.
/// </summary>
public static class DayStartRule
{
    /// <summary>The day's first hour — the hour a calendar starts at until the user picks another.</summary>
    public const int DefaultHour = 8;

    /// <summary>The hour the day starts at — the valid ones, the fallback for anything else.</summary>
    public static int Hour(int stored) => stored is >= 0 and <= 23 ? stored : DefaultHour;
}
