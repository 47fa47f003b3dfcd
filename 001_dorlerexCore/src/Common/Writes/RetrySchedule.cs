/*
 * Maps a count of attempts already made to the wait before the next one, climbing through a fixed
 * table and staying at its last entry.
 */
namespace dorlerex.Core.Common.Writes;

/** <summary>How long a deferred work item waits before it is worked again - longer each time.</summary> */
public static class RetrySchedule
{
    private static readonly TimeSpan[] Waits =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(10),
    ];

    /**
     * <summary>How long a work item's next attempt waits, after <paramref name="attempts"/> made - one being 5 seconds, then 30 seconds, then two minutes, then ten.</summary>
     * <param name="attempts">Attempts already made - always 1 or more.</param>
     */
    public static TimeSpan After(int attempts) {
        ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1);
        // Counts past the table clamp to its end: attempts 2 gives index 1, which is 30 seconds,
        // while attempts 7 gives Math.Min(7, 4) - 1 = 3, which is ten minutes.
        return Waits[Math.Min(attempts, Waits.Length) - 1];
    }
}
