/*
 * Deletes chosen messages from an open IMAP folder in two steps: it sets the \Deleted flag on
 * exactly the given UIDs, then expunges only those UIDs. If the server refuses the expunge, the
 * flag is taken off again before the original exception is rethrown. As a result, a refused
 * removal leaves the messages as they were.
 */
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Mail;

/// <summary>
/// Removes messages from an IMAP folder and takes the deletion mark off again when the expunge is refused.
/// </summary>
public static class ImapExpunge
{
    /// <summary>
    /// Marks the messages <paramref name="uids"/> in <paramref name="folder"/> as deleted, expunges them and
    /// takes the mark off again when the server refuses the expunge.
    /// </summary>
    /// <param name="folder">An opened IMAP folder.</param>
    /// <param name="uids">The UIDs of the messages.</param>
    /// <param name="logger">Logs a mark that could not be taken off.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    public static async Task RemoveAsync(
        MailKit.IMailFolder folder,
        IList<MailKit.UniqueId> uids,
        Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken cancellationToken)
    {
        // Silent suppresses the server's FETCH replies with the new flags, which are not needed
        // here.
        await folder.StoreAsync(
            uids,
            new MailKit.StoreFlagsRequest(MailKit.StoreAction.Add, MailKit.MessageFlags.Deleted) { Silent = true },
            cancellationToken);

        try
        {
            // Expunging by UID removes only these messages, so other messages already flagged
            // \Deleted in the folder stay.
            await folder.ExpungeAsync(uids, cancellationToken);
        }
        catch (ImapCommandException)
        {
            // Only a command the server refused is rolled back; cancellation or a connection
            // failure leaves the flag in place.
            await UnmarkAsync(folder, uids, logger, cancellationToken);
            // A bare throw rethrows the original exception with its stack trace after the
            // rollback.
            throw;
        }
    }

    /// <summary>
    /// Takes the mark off again; a failure here is only logged so that it does not mask the
    /// original failure.
    /// </summary>
    private static async Task UnmarkAsync(
        MailKit.IMailFolder folder,
        IList<MailKit.UniqueId> uids,
        Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken cancellationToken)
    {
        try
        {
            // Uses the same token as the caller, so a cancelled token makes this step fail and
            // only be logged.
            await folder.StoreAsync(
                uids,
                new MailKit.StoreFlagsRequest(MailKit.StoreAction.Remove, MailKit.MessageFlags.Deleted) { Silent = true },
                cancellationToken);
        }
        catch (Exception cause)
        {
            // Every exception is caught, so the caller sees the refused expunge rather than the
            // rollback's failure.
            logger.LogWarning(
                cause,
                "Could not take \\Deleted off {Count} message(s) in {Folder} after a refused expunge; the next expunge of the folder removes them",
                uids.Count,
                folder.FullName);
        }
    }
}
