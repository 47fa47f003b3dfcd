/*
 * Start subscribes to the watcher's FolderChanged event, and each change becomes a RefreshAsync
 * handed to BackgroundWork.Hold. That refresh syncs the folder through the injected delegate,
 * announces arrivals, marks counts changed and raises FolderRefreshed. NoteOpenedAsync keeps a
 * newest-first list of opened account-and-folder pairs. ApplyAsync turns that list, plus each
 * account's inbox, into the full set of watches for ImapIdleService. The opened list is the only
 * shared mutable state and is guarded by locking on itself, while the public async methods log
 * their failures and swallow them.
 */
using System.Linq;
using dorlerex.Shared.Data.Entities;
using Microsoft.Extensions.Logging;
using dorlerex.Core.Features.Accounts.Services;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Sync;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Keeps watching connections on each account's inbox and the folders the reader opened
/// most recently, and refreshes a folder when its connection reports a change.
/// </summary>
public sealed class MailIdleCoordinator(
    ImapIdleService idle,
    MailFolderQuery folders,
    MailQueryService mailQuery,
    AccountService accounts,
    Func<int, int, SyncSkipping, CancellationToken, Task<NewMailSummary>> syncFolder,
    ArrivalFeed arrivals,
    SyncRunOrder order,
    BackgroundWork background,
    ILogger<MailIdleCoordinator> logger) : IAsyncDisposable
{
    /// <summary>
    /// Caps m_opened; once the list passes 32 entries, the oldest ones at the end are dropped.
    /// </summary>
    private const int Remembered = 32;

    private readonly ImapIdleService m_idle = idle;
    private readonly MailFolderQuery m_folders = folders;
    private readonly MailQueryService m_mailQuery = mailQuery;
    private readonly AccountService m_accounts = accounts;
    private readonly Func<int, int, SyncSkipping, CancellationToken, Task<NewMailSummary>> m_syncFolder = syncFolder;
    private readonly ArrivalFeed m_arrivals = arrivals;
    private readonly SyncRunOrder m_order = order;
    private readonly BackgroundWork m_background = background;
    private readonly ILogger<MailIdleCoordinator> m_logger = logger;

    /// <summary>
    /// Newest first, and never holding the same pair twice, because each pair is removed before it
    /// is inserted again.
    /// </summary>
    private readonly List<(int AccountId, int FolderId)> m_opened = new();
    private bool m_started;

    /// <summary>
    /// A watched folder was synced after the server reported a change - account, folder
    /// and the folder's role.
    /// </summary>
    public event Action<int, int, MailFolderRole?>? FolderRefreshed;

    private void OnFolderChanged(int accountId, int folderId)
    {
        // The event handler is synchronous, so the refresh task is handed to Hold instead of being
        // awaited here.
        m_background.Hold(RefreshAsync(accountId, folderId), "a watched folder that moved");
    }

    /// <summary>Tracks the watcher's changes from here on.</summary>
    public void Start()
    {
        // Without this guard, a second Start would attach the handler twice and every change would
        // be refreshed twice.
        if (m_started)
        {
            return;
        }

        m_started = true;
        m_idle.FolderChanged += OnFolderChanged;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (m_started)
        {
            m_idle.FolderChanged -= OnFolderChanged;
            m_started = false;
        }

        // Runs even when Start was never called, so stopping always asks the watcher to drop every
        // connection.
        await m_idle.StopAllAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None);

    /// <summary>
    /// The reader opened this scope - most recent first, folders it covers coming to the
    /// front.
    /// </summary>
    public async Task NoteOpenedAsync(MailListScope scope)
    {
        List<(int AccountId, int FolderId)> placed;

        try
        {
            List<int> ids = await m_mailQuery.GetFolderIdsAsync(scope);
            if (ids.Count == 0)
            {
                // An empty scope leaves both the opened list and the watches untouched.
                return;
            }

            List<MailFolderInfo> all = await m_folders.GetFoldersAsync();
            // The pairs follow the order of the folder list, not of ids, and ids that are missing
            // from the folder list are dropped.
            placed = all.Where(folder => ids.Contains(folder.FolderId))
                .Select(folder => (folder.AccountId, folder.FolderId))
                .ToList();

            lock (m_opened)
            {
                foreach ((int AccountId, int FolderId) place in placed)
                {
                    // Removing first means InsertRange moves a pair to the front rather than
                    // adding a copy; with [(1,5),(1,7)] and placed [(1,7)], the list becomes
                    // [(1,7),(1,5)].
                    m_opened.Remove(place);
                }

                m_opened.InsertRange(0, placed);

                // For example, 30 entries plus 4 placed makes 34, so the last 2 are removed and 32
                // remain.
                if (m_opened.Count > Remembered)
                {
                    m_opened.RemoveRange(Remembered, m_opened.Count - Remembered);
                }
            }

            // This runs outside the lock, because ApplyAsync takes its own snapshot.
            await ApplyAsync();
        }
        catch (Exception exception)
        {
            m_logger.LogWarning(exception, "Could not work out which folders the reader has open");
        }
    }

    /// <summary>Brings the watching connections in line with what is open and when.</summary>
    public async Task ApplyAsync()
    {
        try
        {
            List<MailAccountEntity> allAccounts = await m_accounts.GetAccountsAsync();
            List<MailFolderInfo> all = await m_folders.GetFoldersAsync();
            // The list is rebuilt from scratch on each call, so it is always the full set of
            // watches the watcher should hold.
            List<IdleWatch> watches = [];

            foreach (MailAccountEntity account in allAccounts)
            {
                MailFolderInfo? inbox = all.FirstOrDefault(folder => folder.AccountId == account.Id
                    && folder.Role == MailFolderRole.Inbox);

                List<int> opened;
                // The lock only copies this account's folders out, so the await below never runs
                // while the lock is held.
                lock (m_opened)
                {
                    opened = m_opened.Where(place => place.AccountId == account.Id)
                        .Select(place => place.FolderId).ToList();
                }

                // The inbox id is null when no folder of the account has the Inbox role.
                foreach (int folderId in IdleWatchRule.Watch(inbox?.FolderId, opened, 4))
                {
                    MailFolderInfo? folder = all.FirstOrDefault(candidate => candidate.FolderId == folderId);
                    // Ids that are no longer in the current folder list are skipped.
                    if (folder is not null)
                    {
                        // The last flag is true only for the account's inbox.
                        watches.Add(new IdleWatch(account, folderId, folder.ServerId, folderId == inbox?.FolderId));
                    }
                }
            }

            await m_idle.ApplyAsync(watches);
        }
        catch (Exception exception)
        {
            m_logger.LogWarning(exception, "Could not bring the watching connections in line");
        }
    }

    /// <summary>
    /// The server said a folder changed: sync it, say what arrived, and tell anything
    /// showing folders to reload.
    /// </summary>
    public async Task RefreshAsync(int accountId, int folderId)
    {
        // Starting from a completed task lets the catch read refresh safely even when the failure
        // came before WhenAll.
        Task refresh = Task.CompletedTask;
        try
        {
            m_logger.LogInformation("Folder {FolderId} of account {AccountId} moved; refreshing it", folderId, accountId);

            List<MailFolderInfo> all = await m_folders.GetFoldersAsync();
            MailFolderRole? role = all.FirstOrDefault(folder => folder.FolderId == folderId)?.Role;

            // When the rule allows it for this role, the calendar follow-up runs alongside the
            // folder refresh rather than after it.
            Task followCalendar = CalendarFollowRule.Follows(role) ? m_order.FollowCalendarAsync() : Task.CompletedTask;

            refresh = Task.WhenAll(RefreshFolderAsync(accountId, folderId, role), followCalendar);
            await refresh;
        }
        catch (Exception exception)
        {
            // If both tasks failed, awaiting rethrows only the first error, so the whole
            // AggregateException is logged; otherwise the caught exception is logged.
            m_logger.LogWarning(refresh.Exception?.InnerExceptions.Count > 1 ? refresh.Exception : exception,
                "Could not refresh folder {FolderId} of account {AccountId} after IDLE", folderId, accountId);
        }
    }

    private async Task RefreshFolderAsync(int accountId, int folderId, MailFolderRole? role)
    {
        // CancellationToken.None means StopAsync does not cut short a refresh that has already
        // started.
        NewMailSummary arrived = await m_syncFolder(accountId, folderId, SyncSkipping.Allowed, CancellationToken.None);

        List<MailAccountEntity> allAccounts = await m_accounts.GetAccountsAsync();
        // Falls back to the account number when the account is gone or has no hint.
        string hint = allAccounts.FirstOrDefault(account => account.Id == accountId)?.EmailHint ?? $"account #{accountId}";
        m_arrivals.Announce([new AccountSyncResult(hint, true, null, arrived)]);

        m_folders.NoteCountsChanged();
        // This event is raised last, after counts are marked changed; an exception thrown by a
        // handler ends up in RefreshAsync's log.
        FolderRefreshed?.Invoke(accountId, folderId, role);
    }
}
