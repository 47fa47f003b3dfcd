/*
 * Keeps this computer's copy of a folder in step with the server after a write put a message into
 * it. ReadBackBehind hands a task to BackgroundWork and returns at once. That task runs
 * ReadBackUntilAsync, which either syncs once or syncs at each moment in TryAt until the caller's
 * arrived check says yes. The moments are measured from one start time on the injected
 * TimeProvider. Every sync goes through ReadBackAsync, which logs failures instead of throwing
 * them, so a failed sync does not end the loop early; cancellation does.
 */
using System.Net.Sockets;

using dorlerex.Core.Common.Async;

using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Reads a folder back from the server after a write put a message into it, so that what this computer holds of
/// that folder catches up with the server.
///
/// Where the caller can say whether the message has arrived, the folder is read back several times, at the moments
/// in <see cref="TryAt"/>, until it has; where it has not by then, the next regular sync brings it.
/// </summary>
public sealed class FolderReadBack
{
    private readonly ImapSyncService m_sync;
    private readonly MailFolderQuery m_folders;
    private readonly dorlerex.Core.Common.Async.BackgroundWork m_background;
    private readonly TimeProvider m_time;
    private readonly ILogger<FolderReadBack> m_logger;

    public FolderReadBack(ImapSyncService sync, MailFolderQuery folders, BackgroundWork background, TimeProvider time, ILogger<FolderReadBack> logger)
    {
        m_sync = sync;
        m_folders = folders;
        m_background = background;
        m_time = time;
        m_logger = logger;
    }

    /// <summary>Returns right away, with the reading in the background.</summary>
    /// <param name="after">Which write this is reading back after, for the log.</param>
    /// <param name="role">The role of the folder the message went to.</param>
    /// <param name="arrived">
    /// Asked whether the message is in the folder after each sync. Given one, the folder is synced again until the
    /// answer is yes or <see cref="TryAt"/> runs out; left out, the reading is a single sync.
    /// </param>
    /// <param name="cancellationToken">
    /// Stops the reading. A cancelled reading is not reported as a failure, and the folder counts are not refreshed.
    /// </param>
    public void ReadBackBehind(int accountId, MailFolderRole role, string after, CancellationToken cancellationToken, Func<CancellationToken, Task<bool>>? arrived = null)
    {
        // Task.Run is given CancellationToken.None, so the task always starts and its own catch
        // decides what a cancellation means. The text passed with the task names the reading by
        // role, account and write.
        m_background.Hold(Task.Run(async () =>
        {
            try { await ReadBackUntilAsync(accountId, role, after, arrived, cancellationToken); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The filter catches only a cancellation of this token. An
                // OperationCanceledException raised while the token is still live is not caught
                // here and ends the task. The return skips NoteCountsChanged.
                m_logger.LogDebug("Left reading the {Role} folder of account {AccountId} back {After}: stopping", role, accountId, after);
                return;
            }

            // Reached after the single sync or after the loop, whether or not the message turned
            // up.
            m_folders.NoteCountsChanged();
        }, CancellationToken.None), $"reading the {role} folder of account {accountId} back {after}");
    }

    /// <summary>
    /// Reads the folder with the given role back, in the foreground. A failure is logged, not thrown; only the
    /// caller's own cancellation passes through.
    /// </summary>
    public async Task ReadBackAsync(int accountId, MailFolderRole role, string after, CancellationToken cancellationToken)
    {
        try
        {
            // IsCallersCancellation keeps only the caller's own cancellation out of the catch. Any
            // other failure is logged as a warning, including an OperationCanceledException raised
            // while the token is not cancelled.
            await m_sync.SyncFolderAsync(accountId, role, SyncSkipping.Allowed, cancellationToken);
        }
        catch (Exception failure) when (!IsCallersCancellation(failure, cancellationToken))
        {
            m_logger.LogWarning(failure, "Could not read the {Role} folder of account {AccountId} back {After}", role, accountId, after);
        }
    }

    /// <summary>Reads one of the account's folders back by its id, in the foreground.</summary>
    public async Task ReadBackAsync(int accountId, int folderId, string after, CancellationToken cancellationToken)
    {
        try
        {
            await m_sync.SyncFolderAsync(accountId, folderId, SyncSkipping.Allowed, cancellationToken);
        }
        catch (Exception failure) when (!IsCallersCancellation(failure, cancellationToken))
        {
            m_logger.LogWarning(failure, "Could not read folder {FolderId} of account {AccountId} back {After}", folderId, accountId, after);
        }
    }

    /// <summary>
    /// The body of <see cref="ReadBackBehind"/>'s reading: reads the folder back until <paramref name="arrived"/>
    /// says the message is there, over an increasing stretch of time, or until <see cref="TryAt"/> has run out.
    /// </summary>
    private async Task ReadBackUntilAsync(int accountId, MailFolderRole role, string after, Func<CancellationToken, Task<bool>>? arrived, CancellationToken cancellationToken)
    {
        // With no arrived check there is no waiting and no loop: one sync, then back to
        // ReadBackBehind.
        if (arrived is null)
        {
            await ReadBackAsync(accountId, role, after, cancellationToken);
            return;
        }

        // Every wait is measured from this one start, so a slow sync eats into the next wait
        // instead of pushing every later attempt back. Example: if the 3 s attempt ends at 9 s,
        // the wait for the 7 s attempt is negative and it runs at once; the next attempt still
        // waits until 15 s from the start.
        var start = m_time.GetUtcNow();

        foreach (var at in TryAt)
        {
            var wait = start + at - m_time.GetUtcNow();
            // The delay follows the injected clock and is cancelled by the token. Its
            // OperationCanceledException passes through to ReadBackBehind's catch.
            if (wait > TimeSpan.Zero) await Task.Delay(wait, m_time, cancellationToken);

            await ReadBackAsync(accountId, role, after, cancellationToken);
            // arrived is asked after every sync, the one at zero included, so a message already
            // present costs a single sync.
            if (await arrived(cancellationToken)) return;
        }

        // Not an error and not warned about: the next sync brings the message.
        m_logger.LogInformation(
            "The {Role} folder of account {AccountId} did not hold the message {After} within {Wait}; the next sync brings it",
            role, accountId, after, TryAt[^1]);
    }

    // --- methods ---

    /// <summary>
    /// Whether <paramref name="failure"/> is the cancellation that stopped the work rather than a failure of the
    /// work itself.
    /// </summary>
    /// <param name="failure">The failure the work ended with.</param>
    /// <param name="cancellationToken">The token the work was given.</param>
    /// <returns><c>true</c> when <paramref name="failure"/> is a cancellation and <paramref name="cancellationToken"/> has been cancelled.</returns>
    private static bool IsCallersCancellation(Exception failure, CancellationToken cancellationToken) =>
        failure is OperationCanceledException && cancellationToken.IsCancellationRequested;

    // --- static ---

    /// <summary>
    /// When, counted from the reading's first attempt, each reading back is made. The sixth and last is 31 seconds
    /// after the first.
    /// </summary>
    private static readonly TimeSpan[] TryAt = [TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(31)];
}
