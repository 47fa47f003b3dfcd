/*
 * Keeps the table of open mail list sessions, keyed by an integer id that rises with each opening.
 * Folder, search and Outbox lists all open through one shared StartAsync path, which builds the
 * session, decides conversation grouping, registers the session and reads its first page. Folder,
 * search and Outbox lists differ only in the source factory they pass and in whether local draft
 * rows are mixed in. A local draft change reaches only the sessions that show local drafts, and
 * every session's updates come back through the single Changed event. Callers close each session
 * by id, and disposing the table closes whatever is still open.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Features.Mail.Search;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The app's table of open mail lists: the inbox, each folder, each search, the Outbox. The UI asks
/// for a list by where the rows come from plus which subset of them, gets back the session with its
/// first page, and lets it go with <see cref="CloseAsync"/>.
/// </summary>
public sealed class MailListSessions : IAsyncDisposable
{
    readonly MailQueryService m_query;
    readonly MailSearchService m_search;
    readonly MailPageLoader m_pages;
    readonly MailListPager m_pager;
    readonly MailFolderQuery m_folders;
    readonly MailWriteOverlayReader m_writes;
    readonly LocalDrafts m_localDrafts;
    readonly LocalDraftQuery m_localDraftQuery;
    readonly TimeProvider m_time;
    readonly BackgroundWork m_background;
    /// <summary>
    /// A concurrent dictionary, so OnLocalDraftsChanged and EachOpenAsync can enumerate it without
    /// throwing while opens and closes add or remove sessions at the same time.
    /// </summary>
    readonly ConcurrentDictionary<int, MailListSession> m_open = new();
    readonly ILogger<MailListSession> m_sessionLogger;

    /// <summary>
    /// The last id handed out, advanced with Interlocked.Increment in StartAsync, so the first
    /// session gets 1, the next 2, and two openings at once never share an id.
    /// </summary>
    int m_lastId;

    public MailListSessions(
        MailQueryService query,
        MailSearchService search,
        MailPageLoader pages,
        MailListPager pager,
        MailFolderQuery folders,
        MailWriteOverlayReader writes,
        LocalDrafts localDrafts,
        LocalDraftQuery localDraftQuery,
        TimeProvider time,
        BackgroundWork background,
        ILogger<MailListSession> sessionLogger)
    {
        m_query = query;
        m_search = search;
        m_pages = pages;
        m_pager = pager;
        m_folders = folders;
        m_writes = writes;
        m_localDrafts = localDrafts;
        m_localDraftQuery = localDraftQuery;
        m_time = time;
        m_background = background;
        m_sessionLogger = sessionLogger;

        // Lists that show local drafts are told whenever one of those drafts changes.
        m_localDrafts.Changed += OnLocalDraftsChanged;
    }

    /// <summary>
    /// A session's contents changed. Raised for every open list, with the update the session made.
    /// </summary>
    public event Action<MailListUpdate>? Changed;

    /// <summary>
    /// A list over a folder has opened and read its first page. Not raised when opening fails,
    /// which the caller tells by catching the exception rather than by a value.
    /// </summary>
    public event Action<MailListScope>? Opened;

    /// <summary>
    /// The changed draft's id is ignored, so every session that shows local drafts is notified,
    /// whichever draft changed.
    /// </summary>
    void OnLocalDraftsChanged(Guid _)
    {
        foreach (MailListSession list in m_open.Values.Where(static list => list.ShowsLocalDrafts))
        {
            list.NoteLocalDraftsChanged();
        }
    }

    /// <summary>
    /// Lists a folder's rows behind a chip and reads the first page. The session is returned open
    /// and the caller owns closing it; when opening fails the session is closed before the error
    /// is passed on.
    /// </summary>
    public async Task<(MailListSession Session, MailListState First)> OpenAsync(
        MailListScope scope,
        MailFilter filter,
        bool conversations,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scope);

        // If StartAsync throws, the exception passes straight through and Opened below is not
        // raised.
        var opened = await StartAsync(
            (chip, leftOut) => new FolderListSource(m_query, scope, chip, leftOut, null),
            filter,
            conversations,
            // A drafts folder is where drafts are read, so the ones this app has not synced yet sit
            // on the list itself rather than in a banner.
            scope.Role == MailFolderRole.Drafts
                ? token => m_localDraftQuery.InDraftsAsync(scope.AccountId, token)
                : null,
            cancellationToken);

        // Only folder lists raise this event, because search and Outbox openings return
        // StartAsync's task directly.
        Opened?.Invoke(scope);

        return opened;
    }

    /// <summary>
    /// Lists the results of a search <paramref name="plan"/> that has already run.
    /// </summary>
    public Task<(MailListSession Session, MailListState First)> OpenSearchAsync(
        MailSearchPlan.Run plan,
        bool conversations,
        CancellationToken cancellationToken = default)
    {
        // The plan's query is read once, and each chip gets its own copy through the record
        // with-expression, so the plan's query keeps its chip.
        MailSearchQuery query = plan.Query;

        // The plan's own chip becomes the session's starting filter.
        return StartAsync(
            // Each chip narrows the plan's own query; the plan itself is not run again.
            (chip, _) => new SearchListSource(m_search, query with { Chip = chip }),
            query.Chip,
            conversations,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Lists the local Outbox across one account or every account, together with the local drafts
    /// waiting there.
    /// </summary>
    public Task<(MailListSession Session, MailListState First)> OpenOutboxAsync(
        int? accountId,
        MailFilter filter,
        CancellationToken cancellationToken = default)
    {
        // The Outbox source ignores both the chip and the draft copies argument, and conversations
        // is passed as false for grouping.
        return StartAsync(
            (_, _) => new OutboxListSource(accountId),
            filter,
            false,
            token => m_localDraftQuery.InOutboxAsync(accountId, token),
            cancellationToken);
    }

    /// <summary>
    /// A closed id or one that was never opened throws instead of returning null.
    /// </summary>
    public MailListSession Get(int listId)
    {
        if (!m_open.TryGetValue(listId, out MailListSession? list))
        {
            throw new ArgumentException($"No list {listId} is open.", nameof(listId));
        }

        return list;
    }

    /// <summary>
    /// The entry is removed before disposal, so when two calls close the same id only the one that
    /// removed it disposes it, and the other returns false.
    /// </summary>
    public async Task<bool> CloseAsync(int listId)
    {
        if (!m_open.TryRemove(listId, out MailListSession? list))
        {
            return false;
        }

        await list.DisposeAsync();

        return true;
    }

    /// <summary>
    /// Rereads every open list after a write the UI issued through its queries — marking,
    /// flagging or deleting a message it had listed.
    /// </summary>
    public Task RereadAllAsync()
    {
        return EachOpenAsync(list => list.RereadAsync());
    }

    public async ValueTask DisposeAsync()
    {
        // This unsubscribes first, so a draft change during shutdown does not reach sessions that
        // are being closed.
        m_localDrafts.Changed -= OnLocalDraftsChanged;

        // ConcurrentDictionary.Keys is a snapshot, so CloseAsync removing entries does not disturb
        // the loop. An id that another caller has already closed just returns false.
        foreach (int id in m_open.Keys)
        {
            await CloseAsync(id);
        }
    }

    async Task<(MailListSession Session, MailListState First)> StartAsync(
        Func<MailFilter, DraftCopies, IMailListSource> sourceFor,
        MailFilter filter,
        bool conversations,
        Func<CancellationToken, Task<LocalDraftRows>>? localDrafts,
        CancellationToken cancellationToken)
    {
        // The factory is called once here with the starting filter and DraftCopies.None only to
        // read its Scope for the grouping rule. The session itself receives the factory. The
        // Changed lambda reads the event when an update fires, so it also reaches handlers added
        // after this session opened.
        var session = new MailListSession(
            Interlocked.Increment(ref m_lastId),
            sourceFor,
            filter,
            ConversationGroupingRule.Applies(sourceFor(filter, DraftCopies.None).Scope, conversations),
            m_query,
            m_pages,
            m_pager,
            m_folders,
            m_writes,
            localDrafts,
            m_time,
            m_background,
            update => Changed?.Invoke(update),
            m_sessionLogger);

        // Registered before StartAsync, so a local write between here and the first read
        // already reaches it.
        m_open[session.Id] = session;

        try
        {
            MailListState first = await session.StartAsync(cancellationToken);

            return (session, first);
        }
        catch
        {
            // The session is removed from the table before it is disposed, so Get, rereads and
            // draft notifications stop finding it. The bare throw then rethrows the original
            // error, cancellation included, unchanged.
            m_open.TryRemove(session.Id, out _);
            await session.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Sessions are changed one after another, not in parallel. Cancellation and disposal errors
    /// are swallowed so the remaining lists are still processed, but any other exception stops the
    /// loop and reaches the caller.
    /// </summary>
    async Task EachOpenAsync(Func<MailListSession, Task> change)
    {
        foreach (MailListSession list in m_open.Values)
        {
            // A list that has been closed or abandoned mid-flight simply has nothing to
            // apply, and there is no one left to tell about it.
            try
            {
                await change(list);
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
            {
            }
        }
    }
}
