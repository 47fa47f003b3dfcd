/*
 * Picks the folder ids the IDLE sessions watch: the inbox first when there is one, then the opened
 * folders in the given order without duplicates, stopping at the cap.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// How many IDLE sessions a host runs at once, and which folders they watch.
/// </summary>
public static class IdleWatchRule
{
    /// <summary>How many IDLE sessions a host runs at once unless another cap is given.</summary>
    public const int DefaultCap = 4;

    /// <summary>
    /// Which folders to idle on, highest priority first.
    /// </summary>
    /// <remarks>
    /// The inbox is watched whether or not it has been opened. The rest of the cap goes to
    /// the most recently opened folders, so one the user returns to is already being watched.
    /// </remarks>
    public static IReadOnlyList<int> Watch(int? inboxId, IReadOnlyList<int> openedNewestFirst, int cap = DefaultCap)
    {
        ArgumentNullException.ThrowIfNull(openedNewestFirst);

        // A cap of zero or less yields no folders at all, not even the inbox.
        if (cap < 1)
        {
            return [];
        }

        List<int> watched = new(cap);
        if (inboxId is { } inbox)
        {
            watched.Add(inbox);
        }

        foreach (var id in openedNewestFirst)
        {
            // For example, with cap 4, inbox 1 and opened [5, 1, 9, 2, 8], the result is [1, 5, 9,
            // 2]. Folder 1 is not repeated, and folder 8 falls past the cap.
            if (watched.Count >= cap)
            {
                break;
            }

            if (!watched.Contains(id))
            {
                watched.Add(id);
            }
        }

        return watched;
    }
}
