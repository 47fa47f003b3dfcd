/*
 * Gives a calendar-file moment its instant and records whether it came from a whole day.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// The instant an <c>ICS</c> property stands for.
/// A calendar-day value has no instant of its own: it starts at that day's local midnight.
/// </summary>
public readonly record struct IcsMoment(DateTimeOffset Value, bool IsDate)
{
    /// <summary>
    /// Uses the machine's local time zone.
    /// </summary>
    public static IcsMoment WholeDay(DateTime date)
        => new(LocalDayRule.StartOf(DateOnly.FromDateTime(date), TimeZoneInfo.Local), IsDate: true);
}
