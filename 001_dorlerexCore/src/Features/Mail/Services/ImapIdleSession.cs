/*
 * Runs one background loop per watched folder. It connects on a dedicated client, requires the
 * IDLE capability, opens the folder read-only, compares it with its stored marks, and then repeats
 * bounded IDLE waits until stopped. Server events set m_pending and end the current wait early
 * through m_done; the loop then raises Changed once per wait, however many events arrived.
 * StopAsync cancels m_stopping, which ends the wait gracefully. If the loop has not returned
 * within GoodbyeBound, StopAsync cancels m_abandon to cut the wait off. The loop ends by logging
 * out when still connected and then raising Stopped with a cause or null.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Logging;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Sync;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// One folder watched over IMAP IDLE, on a connection of its own.
///
/// <para>
/// Watches only for changes and signals <see cref="Changed"/> on one. A server without
/// IDLE is not watched; the session ends at once and reports why through
/// <see cref="Stopped"/>.
/// </para>
///
/// <para>
/// Every <see cref="Reissue"/> the wait is ended and begins again, which renews it with the
/// server and finds out a connection that was lost in the meantime.
/// </para>
///
/// <para>
/// Stopping ends the wait and lets the loop return on its own; a loop that does not do so
/// within <see cref="GoodbyeBound"/> is abandoned and its connection dropped.
/// </para>
/// </summary>
internal sealed class ImapIdleSession(
    MailAccountEntity account,
    int folderId,
    string serverId,
    IImapConnector connections,
    MailFolderQuery folders,
    ILogger logger) : IAsyncDisposable
{
    /// <summary>
    /// Ending and reissuing each wait after 28 minutes keeps every IDLE command below the 30-minute
    /// inactivity limit that the IMAP IDLE standard lets servers apply.
    /// </summary>
    private static readonly TimeSpan Reissue = TimeSpan.FromMinutes(28);

    // How long the connection's goodbye may take before the socket is simply dropped, shared
    // by the goodbye of a single session and the broadcast of a teardown.
    private static readonly TimeSpan GoodbyeBound = TimeSpan.FromSeconds(5);

    // Cancels everything IDLE waits on.
    private readonly CancellationTokenSource m_stopping = new();

    // Cancelled once a loop that does not end in time must not be waited for any longer.
    private readonly CancellationTokenSource m_abandon = new();
    private readonly MailAccountEntity m_account = account;
    private readonly string m_serverId = serverId;
    private readonly IImapConnector m_connections = connections;
    private readonly MailFolderQuery m_folders = folders;
    private readonly ILogger m_logger = logger;
    /// <summary>
    /// The linked source of the current wait, read by OnMoved; null between waits.
    /// </summary>
    private CancellationTokenSource? m_done;
    private ImapClient? m_client;
    private Task? m_loop;
    /// <summary>
    /// 1 when a change was heard and not yet reported. It is exchanged atomically, so a change
    /// landing while a report is being made is kept for the next round.
    /// </summary>
    private int m_pending;

    // Bounds the goodbye once the session is being stopped.
    private CancellationToken m_leaving;
    private int m_disposed;

    public int FolderId { get; } = folderId;

    /// <summary>Raised on the loop's task when the server says the folder has moved.</summary>
    public event Action<int, int>? Changed;

    /// <summary>Raised on the loop's task once the folder is open and watched.</summary>
    public event Action<int, int>? Watching;

    /// <summary>Raised once, on the loop's task, when the watch ended; the cause is null when nothing is wrong.</summary>
    public event Action<int, int, string?>? Stopped;

    private void OnMoved(object? sender, EventArgs e)
    {
        m_logger.LogInformation(
            "IDLE over {Folder} of account {AccountId} heard {Response}; the folder holds {Count}",
            m_serverId,
            m_account.Id,
            e.GetType().Name,
            (sender as IMailFolder)?.Count);
        // Any number of events before the wait ends collapse into this one flag, so three flag
        // changes in one wait yield one Changed. When no wait is running, m_done is null and the
        // flag is reported after the next wait ends.
        Interlocked.Exchange(ref m_pending, 1);
        // Cancelling the done token makes IdleAsync send DONE and return normally rather than
        // throw.
        m_done?.CancelAfter(TimeSpan.Zero);
    }

    /// <summary>Begins watching. Called once; has no effect afterwards.</summary>
    public void Start()
    {
        // The ??= keeps a repeated call from starting a second loop.
        m_loop ??= Task.Run(RunAsync);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref m_disposed, 1) != 0)
        {
            return;
        }

        using var bound = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bound.CancelAfter(GoodbyeBound);
        // Stored before m_stopping is cancelled, so the loop's goodbye, which reads this after its
        // wait ends, is already bound to this stop.
        m_leaving = bound.Token;

        // Interrupts the IDLE waits in the loop and makes it return on its own.
        await m_stopping.CancelAsync();

        var loop = m_loop;
        if (loop is not null)
        {
            try
            {
                // Waits at most GoodbyeBound, five seconds, or less if cancellationToken fires
                // first.
                await loop.WaitAsync(bound.Token);
            }
            catch (OperationCanceledException)
            {
                // The loop did not end in time; abandoning its wait lets it end with its
                // own exception.
                m_logger.LogInformation(
                    "IDLE over {Folder} of account {AccountId} did not stop in time; dropping the socket",
                    m_serverId,
                    m_account.Id);
                // m_abandon is the cancellation token of IdleAsync, so this aborts the wait
                // instead of finishing it. The resulting OperationCanceledException is caught in
                // RunAsync, since stop is already cancelled.
                await m_abandon.CancelAsync();
                await loop;
            }
        }

        // The client is disposed only after the loop has ended, because the loop uses it up to its
        // goodbye.
        m_client?.Dispose();
        m_client = null;
        // The sources are disposed last because the loop reads their tokens until it returns.
        m_stopping.Dispose();
        m_abandon.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None);
    }

    private async Task RunAsync()
    {
        var stop = m_stopping.Token;
        IMailFolder? folder = null;
        string? failure = null;
        try
        {
            // Stored before anything else can fail, so SayGoodbyeAsync and StopAsync can reach the
            // connection even when the loop ends early.
            m_client = await m_connections.ConnectImapAsync(m_account, stop);

            // A server without IDLE cannot be watched.
            if (!m_client.Capabilities.HasFlag(ImapCapabilities.Idle))
            {
                failure = "Der Server bietet kein IMAP IDLE an";
                // Returning inside try still runs the finally: there is no folder to unhook, a
                // goodbye is sent, and Stopped carries this cause, which the service records for
                // an inbox.
                return;
            }

            folder = await m_client.GetFolderAsync(m_serverId, stop);
            // Opened read-only; the session only observes the folder.
            await folder.OpenAsync(FolderAccess.ReadOnly, stop);

            // Hooked only after the open, so events raised by the open itself reach no handler;
            // all three events feed the same flag.
            folder.CountChanged += OnMoved;
            folder.MessageExpunged += OnMoved;
            folder.MessageFlagsChanged += OnMoved;
            m_logger.LogInformation(
                "Watching {Folder} of account {AccountId} over IDLE", m_serverId, m_account.Id);
            // Raised before the initial comparison, so an inbox counts as watched even if that
            // comparison fails.
            Watching?.Invoke(m_account.Id, FolderId);

            // IDLE reports only what changes from now on; what changed while nothing was
            // watching is found by comparing the opened folder with its stored marks.
            await SignalWhatTheOpenFoundAsync(folder, stop);

            while (!stop.IsCancellationRequested)
            {
                // Returns normally on a heard change, after 28 minutes, or on stop. A lost
                // connection surfaces here as an exception when the wait is issued or ended.
                await IdleOnceAsync(stop);

                // A change heard while stopping is not reported.
                if (Interlocked.Exchange(ref m_pending, 0) != 0 && !stop.IsCancellationRequested)
                {
                    Changed?.Invoke(m_account.Id, FolderId);
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // The shutdown, not a fault, was asked for.
        }
        catch (Exception ex)
        {
            // This message becomes the cause passed to Stopped; for an inbox, the service keeps it
            // as the account's unavailable reason.
            failure = ex.Message;
            m_logger.LogInformation(
                ex,
                "IDLE over {Folder} of account {AccountId} ended", m_serverId, m_account.Id);
        }
        finally
        {
            // folder stays null when connecting, the capability check or the folder lookup ended
            // the loop, so there is nothing to unhook.
            if (folder is not null)
            {
                folder.CountChanged -= OnMoved;
                folder.MessageExpunged -= OnMoved;
                folder.MessageFlagsChanged -= OnMoved;
                // A clean end is logged here; a failure was already logged in its catch.
                if (failure is null)
                {
                    m_logger.LogInformation(
                        "Let {Folder} of account {AccountId} go; it is no longer watched",
                        m_serverId,
                        m_account.Id);
                }
            }

            // When the loop ends by itself, m_leaving is still the default token, so only
            // GoodbyeBound limits the goodbye.
            await SayGoodbyeAsync();
            // Raised last, after the connection is closed, so the handler that removes the entry
            // sees a finished session.
            Stopped?.Invoke(m_account.Id, FolderId, failure);
        }
    }

    /// <summary>
    /// Signals one change when the opened folder differs from its stored marks. A folder
    /// without marks yet does not count as changed, and a comparison that fails is logged
    /// and signals nothing.
    /// </summary>
    private async Task SignalWhatTheOpenFoundAsync(IMailFolder folder, CancellationToken stop)
    {
        var change = FolderChange.Unchanged;
        try
        {
            var marks = await m_folders.GetMarksAsync(FolderId, stop);
            // A folder with no stored marks counts as unchanged; otherwise FolderChangeRule.AtOpen
            // decides.
            change = marks is null
                ? FolderChange.Unchanged
                : FolderChangeRule.AtOpen(folder, marks);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from this catch so that a stop during the comparison ends
            // RunAsync as a shutdown, not as a warning.
            m_logger.LogWarning(
                ex, "Could not compare {Folder} of account {AccountId} with its stored marks",
                m_serverId, m_account.Id);
            return;
        }

        if (change == FolderChange.Unchanged)
        {
            return;
        }

        m_logger.LogInformation(
            "{Folder} of account {AccountId} moved since the last sync ({Change}); refreshing it",
            m_serverId, m_account.Id, change);
        // Raised directly rather than through m_pending, since no wait is running yet.
        Changed?.Invoke(m_account.Id, FolderId);
    }

    /// <summary>
    /// Waits for the server to signal a change, for at most <see cref="Reissue"/>.
    ///
    /// <para>
    /// The wait ends when a change is heard, when <see cref="Reissue"/> has passed, or when
    /// <paramref name="stop"/> is cancelled; the loop then idles again or returns.
    /// </para>
    /// </summary>
    private async Task IdleOnceAsync(CancellationToken stop)
    {
        // Linked to stop, so a stop also ends the wait gracefully through this done token; the
        // using disposes it once the wait returns.
        using var done = CancellationTokenSource.CreateLinkedTokenSource(stop);
        done.CancelAfter(Reissue);
        // Exposed to OnMoved only for the length of this wait, and cleared in finally before the
        // source is disposed.
        m_done = done;
        try
        {
            await m_client!.IdleAsync(done.Token, m_abandon.Token);
        }
        finally
        {
            m_done = null;
        }
    }

    /// <summary>
    /// Disconnects so the connection's goodbye is sent. Skipped when the connection is
    /// already gone.
    /// </summary>
    private async Task SayGoodbyeAsync()
    {
        var client = m_client;
        // There is nothing to say goodbye on when connecting failed or the server already closed
        // the connection.
        if (client is null || !client.IsConnected)
        {
            return;
        }

        try
        {
            // Ends with the teardown (m_leaving), not only its own, fixed bound.
            using var bound = CancellationTokenSource.CreateLinkedTokenSource(m_leaving);
            bound.CancelAfter(GoodbyeBound);
            // quit sends LOGOUT before closing. With both bounds in place, the goodbye ends after
            // at most five seconds.
            await client.DisconnectAsync(quit: true, bound.Token);
        }
        catch (Exception ex)
        {
            // A failed goodbye is not a failure of the watch, and Stopped still follows it.
            m_logger.LogDebug(
                ex, "Disconnecting the IDLE session for account {AccountId} failed", m_account.Id);
        }
    }
}
