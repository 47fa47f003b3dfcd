/*
 * Must run before the database migrations are applied, since it is given the names of those still
 * pending. If any of them is listed as one that invalidates cached raw messages, the whole raw
 * store is cleared once and the count is logged.
 */
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Mail;

/// <summary>
/// Discards parts of the mail cache a schema migration makes wrong.
/// </summary>
public static class MailCacheResets
{
    /// <summary>
    /// Clears the raw message store when one of the <paramref name="pending"/> migrations changed
    /// what is stored in or can be read off a raw message.
    /// </summary>
    public static void BeforeMigrations(
        IEnumerable<string> pending,
        IRawMessageStore rawStore,
        ILogger logger)
    {
        // Names must match exactly; when nothing pending is listed, the store is not touched.
        if (!pending.Intersect(Migrations, StringComparer.Ordinal).Any())
        {
            return;
        }

        // Clear returns how many stored messages it removed, and that count goes into the log.
        var removed = rawStore.Clear();

        logger.LogInformation("A pending migration discards the mail cache; removed {Removed} stored message(s) first", removed);
    }

    /// <summary>
    /// The migrations that require the raw message store to be cleared, by migration name.
    /// </summary>
    private static readonly string[] Migrations =
    [
        "20260728162455_Conversations",
        "20260729112909_UtcTimestamps",
        "20261109194816_AddListIdAndDeliveredTo",
    ];
}
