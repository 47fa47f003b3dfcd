/*
 * Keeps the running per-folder IDLE sessions in line with a wanted list, keyed by account id and
 * folder id. ApplyAsync and StopAllAsync run one at a time behind m_gate. m_sessionLock guards
 * only the dictionary, because sessions also remove themselves from it on their own tasks when
 * they end. Each new session forwards its change signal through FolderChanged. The inbox session
 * alone writes the account's watch state into AccountHealth: watching once it is open, and
 * unavailable with the cause if it ends with one. A requested stop removes the entry before
 * awaiting the session, so it finds nothing to await when the session already removed itself.
 */
using System.Runtime.CompilerServices;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Sync;
using dorlerex.Shared.Data.Entities;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Which folders hold a watching connection.</summary>
public sealed record IdleWatch(MailAccountEntity Account, int FolderId, string ServerId, bool IsInbox);

/// <summary>
/// Holds a watching connection on each folder that should be watched, one IMAP IDLE
/// session per account and folder, and raises <see cref="FolderChanged"/> when one of them
/// hears a change.
///
/// <para>
/// Only the inbox of an account reports to <see cref="AccountHealth"/> that the account is
/// watched, and why it no longer is when its watch ends with a failure.
/// </para>
/// </summary>
public sealed class ImapIdleService : IAsyncDisposable
{
    private readonly SemaphoreSlim m_gate = new(1, 1);
    private readonly Lock m_sessionLock = new();
    /// <summary>
    /// Running sessions, at most one per (account id, folder id). The gate-holding callers write it
    /// and so do the sessions' Stopped handlers, so every access takes m_sessionLock.
    /// </summary>
    private readonly Dictionary<(int AccountId, int FolderId), ImapIdleSession> m_sessions = [];
    private readonly IImapConnector m_connections;
    private readonly MailFolderQuery m_folders;
    private readonly AccountHealth m_health;
    private readonly ILogger<ImapIdleService> m_logger;
    private int m_disposed;

    /// <summary>Raised when a watched folder has moved.</summary>
    public event Action<int, int>? FolderChanged;

    /// <param name="health">Where what the holders reported is kept.</param>
    public ImapIdleService(
        IImapConnector connections,
        MailFolderQuery folders,
        AccountHealth health,
        ILogger<ImapIdleService> logger)
    {
        m_connections = connections;
        m_folders = folders;
        m_health = health;
        m_logger = logger;
    }

    /// <summary>
    /// Holds a watching connection each on the folders that should be watched and lets go
    /// of the ones that should not. Repetitions change nothing.
    /// </summary>
    public async Task ApplyAsync(IReadOnlyList<IdleWatch> wanted)
    {
        ArgumentNullException.ThrowIfNull(wanted);
        await m_gate.WaitAsync();
        try
        {
            // A watch listed twice yields one key here and, through Begin, one session.
            var keys = wanted.Select(watch => (watch.Account.Id, watch.FolderId)).ToHashSet();
            // Held() is a snapshot, so a session that ends on its own during this loop is simply
            // not found by StopAsync.
            foreach (var key in Held().Where(key => !keys.Contains(key)))
            {
                await StopAsync(key, CancellationToken.None);
            }

            foreach (var watch in wanted)
            {
                // Begin skips pairs that are already running, which makes repeating the same list
                // a no-op. A watch whose server id or inbox flag changed for a running pair keeps
                // the old session.
                Begin(watch);
            }
        }
        finally
        {
            m_gate.Release();
        }
    }

    /// <summary>Lets go of whatever is held and waits for the connections to do so.</summary>
    public async Task StopAllAsync(CancellationToken cancellationToken)
    {
        await m_gate.WaitAsync(cancellationToken);
        try
        {
            var held = Held();
            m_logger.LogInformation("Letting {Count} watching connection(s) go", held.Count);
            // The stops run in parallel, each bounded by the session's own goodbye limit and by
            // cancellationToken.
            await Task.WhenAll(held.Select(key => StopAsync(key, cancellationToken)));
            m_logger.LogInformation("All {Count} watching connection(s) are let go", held.Count);
        }
        finally
        {
            m_gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call gets past this; the gate is disposed only after StopAllAsync has
        // released it.
        if (Interlocked.Exchange(ref m_disposed, 1) != 0)
        {
            return;
        }

        await StopAllAsync(CancellationToken.None);
        m_gate.Dispose();
    }

    private List<(int AccountId, int FolderId)> Held()
    {
        using var _ = m_sessionLock.EnterScope();
        return [.. m_sessions.Keys];
    }

    private void Begin(IdleWatch watch)
    {
        var key = (watch.Account.Id, watch.FolderId);
        ImapIdleSession session;
        // This check only avoids building a session for a held pair. The TryAdd below decides for
        // real, since the lock is not held while the session is built.
        lock (m_sessionLock)
        {
            if (m_sessions.ContainsKey(key))
            {
                return;
            }
        }

        session = new ImapIdleSession(
            watch.Account,
            watch.FolderId,
            watch.ServerId,
            m_connections,
            m_folders,
            m_logger);
        session.Changed += (accountId, folderId) => FolderChanged?.Invoke(accountId, folderId);

        // Only the inbox reports the account's watch state.
        if (watch.IsInbox)
        {
            session.Watching += (accountId, _) => m_health.NoteWatch(accountId, AccountWatchState.Watching);
        }

        // Runs whenever the session ends, including on a requested stop, so the entry is also
        // removed here.
        session.Stopped += (accountId, folderId, why) => Ended(accountId, folderId, why, watch.IsInbox);
        using (m_sessionLock.EnterScope())
        {
            if (!m_sessions.TryAdd(key, session))
            {
                return;
            }
        }

        // Started only after the entry is stored, so a Stopped raised at once, as for a server
        // without IDLE, finds the entry and removes it.
        session.Start();
    }

    private void Ended(int accountId, int folderId, string? why, bool isInbox)
    {
        using (m_sessionLock.EnterScope())
        {
            m_sessions.Remove((accountId, folderId));
        }

        // Only the inbox reports the account's watch state.
        if (isInbox && why is not null)
        {
            m_health.NoteWatch(accountId, AccountWatchState.Unavailable(why));
        }
    }

    private async Task StopAsync((int AccountId, int FolderId) key, CancellationToken cancellationToken)
    {
        ImapIdleSession session;
        using (m_sessionLock.EnterScope())
        {
            // Removing before awaiting means a concurrent Ended for this session finds nothing
            // left to remove.
            if (!m_sessions.Remove(key, out session!))
            {
                return;
            }
        }

        await session.StopAsync(cancellationToken);
    }
}
