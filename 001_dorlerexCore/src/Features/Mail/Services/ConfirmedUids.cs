/*
 * Partitions uids against a set the server confirmed, keeping the asked order in both results.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Splits the copies a removal was asked about into those the server confirms and those it does not.
/// </summary>
public static class ConfirmedUids
{
    /// <summary>
    /// Splits what was asked into what the server confirms and what it did not confirm, each keeping the asked
    /// order.
    /// </summary>
    public static (IReadOnlyList<long> Confirmed, IReadOnlyList<long> Unconfirmed) Of(IEnumerable<long> asked, IEnumerable<long> confirmed)
    {
        ArgumentNullException.ThrowIfNull(asked);
        ArgumentNullException.ThrowIfNull(confirmed);

        // Confirmed uids that were not asked about are ignored, and a uid asked twice lands in its
        // list twice. For asked 5, 9, 12 and confirmed 9, the result is [9] and [5, 12].
        var gone = confirmed.ToHashSet();
        var present = new List<long>();
        var remaining = new List<long>();

        foreach (var uid in asked)
        {
            (gone.Contains(uid) ? present : remaining).Add(uid);
        }

        return (present, remaining);
    }
}
