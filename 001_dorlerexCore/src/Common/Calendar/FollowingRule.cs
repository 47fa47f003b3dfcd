namespace dorlerex.Core.Common.Calendar;

/// <summary>Which start times count as following a pressed one.</summary>
public static class FollowingRule
{
    /// <summary>The horizon ahead of a pressed start time, in months, on the wall-clock moment.</summary>
    private const int HorizonMonths = 12;

    /// <summary>The latest a start time can begin and still count: twelve months ahead of the pressed one.</summary>
    public static DateTime Horizon(DateTimeOffset pressedStart) => pressedStart.DateTime.AddMonths(HorizonMonths);

    /// <summary>Whether a start time is among those after the pressed one: later, and within the horizon.</summary>
    public static bool Covers(DateTimeOffset pressedStart, DateTimeOffset originalStart) => originalStart > pressedStart && originalStart.DateTime < Horizon(pressedStart);
}
