/*
 * Reads the local mail archive for the list views: paged message and conversation rows, per-scope
 * counts, placement and folder id lists, and single placement fields. Each public method wraps its
 * work in Task.Run, hands that task to BackgroundWork.Track, and returns it. Inside, it opens its
 * own MailDbContext from the factory, runs its query, logs the count and whether it ran on a pool
 * thread, and disposes the context. FolderIds turns a scope into a query of folder ids.
 * InScopeAsync turns those ids into the placements that pass the write overlay's StandsIn
 * predicate, and most list and count methods build on that. Calls share no state beyond the three
 * injected dependencies.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using MailKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///     Queries the mail archive <b>on the thread pool</b>, so that no caller's context waits behind a pass over the
///     archive. Every call opens its own context, reads, and logs what it read.
/// </summary>
public sealed class MailQueryService
{
    /// <summary>
    /// Every task this class starts is passed to Track, and the caller awaits the task that Track
    /// returns.
    /// </summary>
    private readonly BackgroundWork m_background;
    /// <summary>
    /// Each call creates a fresh context inside its pool task and disposes it with await using when
    /// the lambda ends, so no context is shared between calls or threads.
    /// </summary>
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly ILogger<MailQueryService> m_logger;

    /// <summary>
    /// Stores the three dependencies as given and checks none of them.
    /// </summary>
    public MailQueryService(
        IDbContextFactory<MailDbContext> dbFactory,
        BackgroundWork background,
        ILogger<MailQueryService> logger)
    {
        m_dbFactory = dbFactory;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>
    ///     The message rows of a scope, paged by <paramref name="skip" /> and <paramref name="take" />.
    /// </summary>
    public Task<List<MailListEntry>> GetMessagesAsync(MailListScope scope, MailFilter filter, MailHeldRow? held,
        MailWriteOverlay writes, int skip, int take, DraftCopies leftOut,
        CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            // Leaving-out is applied before FlatAsync receives the placements, so skip and take
            // page over the rows that remain after leaving out.
            IQueryable<MailFolderMessageEntity> inScope =
                leftOut.LeaveOut(await InScopeAsync(db, scope, writes, cancellationToken));
            List<MailListEntry> entries =
                await ConversationQuery.FlatAsync(db, inScope, writes, filter, held, skip, take, cancellationToken);
            m_logger.LogDebug("Read {Count} message row(s) of {Scope} from {Skip} (pool thread {OnPool})",
                entries.Count, scope, skip, Thread.CurrentThread.IsThreadPoolThread);
            return entries;
        }, cancellationToken));

    /// <summary>How many messages <see cref="GetMessagesAsync" /> would read for these rules under this leaving-out.</summary>
    public Task<int> CountMessagesAsync(MailListScope scope, MailFilter filter, MailWriteOverlay writes,
        DraftCopies leftOut, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            // The snapshot is declared after the context, so await using disposes it first. The
            // several counts below all run on this context while it is open.
            await using IAsyncDisposable snapshot = await DatabaseReadSnapshot.BeginAsync(db, cancellationToken);

            // The filter is applied before leaving out, so stored and rows differ only by what the
            // leaving-out removes.
            IQueryable<MailFolderMessageEntity> stored =
                (await InScopeAsync(db, scope, writes, cancellationToken))
                .Where(MailFilterRule.Predicate(filter, null));
            IQueryable<MailFolderMessageEntity> rows = leftOut.LeaveOut(stored);

            // A local function, so that both return paths log the count in the same way before
            // handing it back.
            int Counted(int count)
            {
                m_logger.LogDebug("Counted {Count} message(s) of {Scope} for {Filter} (pool thread {OnPool})",
                    count, scope, filter, Thread.CurrentThread.IsThreadPoolThread);
                return count;
            }

            // The server records no count for attachments, so those are counted from the rows.
            if (filter == MailFilter.Attachment)
            {
                // Rows already have the filter and the leaving-out applied, so this count needs no
                // later subtraction.
                return Counted(await rows.CountAsync(cancellationToken));
            }

            // The other filters read the count the server recorded, with the held writes added, and take
            // away what the leaving-out hides.
            IQueryable<MailFolderEntity> folders = MailFolderRoles.Folders(db, scope);
            // Each arm pairs a recorded folder column with the matching delta field. Every filter
            // other than Unread and Flagged falls to the total, ServerCount with delta.Total.
            int committed = filter switch
            {
                MailFilter.Unread => await HeldCountAsync(folders, f => f.ServerUnread, delta => delta.Unread,
                    writes, db, cancellationToken),
                MailFilter.Flagged => await HeldCountAsync(folders, f => f.ServerFlagged, delta => delta.Flagged,
                    writes, db, cancellationToken),
                _ => await HeldCountAsync(folders, f => f.ServerCount, delta => delta.Total,
                    writes, db, cancellationToken)
            };

            // When the leaving-out is empty, the two extra count queries are skipped. Example:
            // stored 40, rows 37 gives 3 hidden; with committed 50 the result is 47, and a
            // negative difference is clamped to 0.
            int hiddenByLeftOut = leftOut.IsEmpty
                ? 0
                : await stored.CountAsync(cancellationToken) - await rows.CountAsync(cancellationToken);
            return Counted(Math.Max(0, committed - hiddenByLeftOut));
        }, cancellationToken));

    /// <summary>
    ///     The recorded count of the folders the writes don't hide, with the held writes' deltas added.
    /// </summary>
    private static async Task<int> HeldCountAsync(IQueryable<MailFolderEntity> folders,
        Expression<Func<MailFolderEntity, int>> recorded, Func<FolderCountDelta, int> pick, MailWriteOverlay writes,
        MailDbContext db, CancellationToken cancellationToken)
    {
        // The hidden folders are copied into a list, so the Contains below has a fixed set of ids
        // to test in the query. The filter is added only when that list is not empty.
        List<int> hidden = writes.HiddenFolders.ToList();
        if (hidden.Count > 0)
        {
            folders = folders.Where(f => !hidden.Contains(f.Id));
        }

        // The sum and the id list both run on the same narrowed folders, so deltas are added only
        // for folders whose recorded count was summed.
        int committed = await folders.SumAsync(recorded, cancellationToken);
        List<int> folderIds = await folders.Select(f => f.Id).ToListAsync(cancellationToken);
        IReadOnlyDictionary<int, FolderCountDelta> held =
            await HeldCounts.ReadAsync(db, writes, cancellationToken);
        // Folders with no held entry get GetValueOrDefault's default. Example: committed 12, with
        // deltas of -2 on one folder and +1 on another, gives 11; a negative total becomes 0.
        return Math.Max(0, committed + folderIds.Sum(id => pick(held.GetValueOrDefault(id))));
    }

    /// <summary>
    ///     The conversations held in a scope. <paramref name="skip" /> and <paramref name="take" /> are
    ///     conversation counts.
    /// </summary>
    public Task<List<MailListEntry>> GetConversationsAsync(MailListScope scope, MailFilter filter, MailHeldRow? held,
        MailWriteOverlay writes, int skip, int take, DraftCopies leftOut,
        CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            // FolderIds is passed as a query, not a list, so FoldAsync can compose it into its own
            // query. Skip and take count conversations, not placements.
            IQueryable<MailFolderMessageEntity> placements =
                leftOut.LeaveOut(await InScopeAsync(db, scope, writes, cancellationToken));
            List<MailListEntry> conversations = await ConversationQuery.FoldAsync(db, placements,
                FolderIds(db, scope), writes, filter, held, skip, take, cancellationToken);
            m_logger.LogDebug("Read {Count} conversation row(s) of {Scope} from {Skip} (pool thread {OnPool})",
                conversations.Count, scope, skip, Thread.CurrentThread.IsThreadPoolThread);
            return conversations;
        }, cancellationToken));

    /// <summary>
    ///     A conversation's folder placements as list rows, with their destinations carried, deduplicated
    ///     (<see cref="ConversationQuery.Deduplicate" />) and labelled (<see cref="ConversationQuery.Labelled" />).
    /// </summary>
    /// <remarks>
    ///     No paging and no filter are taken: every placement of the conversation is read.
    /// </remarks>
    public Task<List<MailListEntry>> GetConversationAsync(int threadId, MailListScope preferred, MailWriteOverlay writes,
        CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            // The folder view comes from the preferred scope. Its Counts predicate limits which
            // placements of the thread are read, and its Voices are handed to Deduplicate.
            FoldFolders folders = await ConversationQuery.FoldersAsync(db, FolderIds(db, preferred), writes,
                cancellationToken);
            // Every placement whose message carries this thread id is read, whatever its folder,
            // as long as it passes Counts.
            List<MailListEntry> placements = await db.MailFolderMessages
                .AsNoTracking()
                .Where(p => p.Message.ThreadId == threadId)
                .Where(folders.Counts)
                .Select(ConversationQuery.Projection)
                .ToListAsync(cancellationToken);
            // Destinations are carried before Deduplicate runs, so deduplication and labelling
            // work on rows that already carry them.
            placements = await ConversationQuery.CarryDestinationsAsync(db, placements, writes, cancellationToken);
            List<MailListEntry> column = ConversationQuery.Labelled(ConversationQuery.Deduplicate(placements, folders.Voices), folders).ToList();
            m_logger.LogDebug("Read {Count} message(s) of conversation {ThreadId} (pool thread {OnPool})", column.Count,
                threadId, Thread.CurrentThread.IsThreadPoolThread);
            return column;
        }, cancellationToken));

    /// <summary>Every placement of a conversation, ignoring scope and filter.</summary>
    public Task<List<int>> GetPlacementIdsAsync(int threadId, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            // Neither the write overlay nor the leaving-out is consulted, so the ids are the
            // placements as stored.
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            List<int> ids = await db.MailFolderMessages.AsNoTracking()
                .Where(p => p.Message.ThreadId == threadId)
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);
            m_logger.LogDebug("Read {Count} placement(s) of conversation {ThreadId} (pool thread {OnPool})", ids.Count,
                threadId, Thread.CurrentThread.IsThreadPoolThread);
            return ids;
        }, cancellationToken));

    /// <summary>
    ///     Every placement in a scope, leaving-out ignored.
    /// </summary>
    public Task<List<int>> GetAllPlacementIdsAsync(MailListScope scope, MailWriteOverlay writes,
        CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            // The overlay still shapes the scope here, but no DraftCopies value is taken, so
            // left-out placements are included.
            List<int> ids = await (await InScopeAsync(db, scope, writes, cancellationToken)).AsNoTracking()
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);
            m_logger.LogDebug("Read {Count} placement(s) of {Scope} (pool thread {OnPool})", ids.Count, scope,
                Thread.CurrentThread.IsThreadPoolThread);
            return ids;
        }, cancellationToken));

    /// <summary>The unread placements of a scope, one per placement (folder copies are not messages).</summary>
    public Task<List<int>> GetUnreadPlacementIdsAsync(MailListScope scope, MailWriteOverlay writes,
        CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            // Unread is tested on the stored Flags column: a placement counts when its Seen bit is
            // clear. Copies of one message in several folders each yield an id.
            List<int> ids = await (await InScopeAsync(db, scope, writes, cancellationToken)).AsNoTracking()
                .Where(p => (p.Flags & MailMessageFlags.Seen) == 0)
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);
            m_logger.LogDebug("Read {Count} unread placement(s) of {Scope} (pool thread {OnPool})", ids.Count, scope,
                Thread.CurrentThread.IsThreadPoolThread);
            return ids;
        }, cancellationToken));

    /// <summary>Every folder a scope holds.</summary>
    public Task<List<int>> GetFolderIdsAsync(MailListScope scope, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            // No write overlay is taken, so hidden folders are not removed from this list.
            List<int> ids =
                await MailFolderRoles.Folders(db, scope).Select(f => f.Id).ToListAsync(cancellationToken);
            m_logger.LogDebug("Read {Count} folder(s) of {Scope} (pool thread {OnPool})", ids.Count, scope,
                Thread.CurrentThread.IsThreadPoolThread);
            return ids;
        }, cancellationToken));

    /// <summary>
    /// Returns the projected row for one placement id, or null when no placement has that id. No
    /// overlay, scope or leaving-out is applied.
    /// </summary>
    public Task<MailListEntry?> GetPlacementEntryAsync(int placementId, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            MailListEntry? entry = await db.MailFolderMessages.AsNoTracking()
                .Where(p => p.Id == placementId)
                .Select(ConversationQuery.Projection)
                .FirstOrDefaultAsync(cancellationToken);
            m_logger.LogDebug("Read placement {PlacementId} as an entry, found {Found} (pool thread {OnPool})",
                placementId, entry != null, Thread.CurrentThread.IsThreadPoolThread);
            return entry;
        }, cancellationToken));

    /// <summary>
    ///     The Message-Id of a placement's message (<see cref="MailListEntry.MessageId" />), read without the rest
    ///     of the row.
    /// </summary>
    public Task<string?> GetPlacementMessageIdAsync(int placementId, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            // Only the envelope column is selected. The result is null both when no placement
            // matches and when the message has no stored Message-Id, so Found logs false in either
            // case.
            string? messageId = await db.MailFolderMessages.AsNoTracking()
                .Where(p => p.Id == placementId)
                .Select(p => p.Message.EnvelopeMessageId)
                .FirstOrDefaultAsync(cancellationToken);
            m_logger.LogDebug("Read the Message-Id of placement {PlacementId}, found {Found} (pool thread {OnPool})",
                placementId, messageId != null, Thread.CurrentThread.IsThreadPoolThread);
            return messageId;
        }, cancellationToken));

    /// <summary>
    /// Returns the MailKit UniqueId built from the folder's UidValidity and the placement's
    /// ImapUid, or null when no placement has this id.
    /// </summary>
    public Task<UniqueId?> GetPlacementUidAsync(int placementId, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            var row = await db.MailFolderMessages.AsNoTracking()
                .Where(p => p.Id == placementId)
                .Select(p => new { p.ImapUid, p.Folder.UidValidity })
                .FirstOrDefaultAsync(cancellationToken);
            m_logger.LogDebug("Read the UID of placement {PlacementId}, found {Found} (pool thread {OnPool})", placementId,
                row != null, Thread.CurrentThread.IsThreadPoolThread);
            // Validity comes from the folder and the id from the placement. Example: UidValidity 7
            // and ImapUid 42 give a UniqueId with Validity 7 and Id 42.
            return row == null ? (UniqueId?)null : new UniqueId((uint)row.UidValidity, (uint)row.ImapUid);
        }, cancellationToken));

    /// <summary>
    ///     The placements a scope stands for, as the writes show them.
    /// </summary>
    internal static async Task<IQueryable<MailFolderMessageEntity>> InScopeAsync(MailDbContext db,
        MailListScope scope, MailWriteOverlay writes, CancellationToken cancellationToken)
    {
        // The folder ids are read into a list first, so StandsIn receives fixed ids. The placement
        // query is returned unexecuted and tracked, and callers add AsNoTracking, filters and
        // paging as needed.
        List<int> folders = await FolderIds(db, scope).ToListAsync(cancellationToken);
        return db.MailFolderMessages.Where(writes.StandsIn(folders));
    }

    /// <summary>
    /// Hands the scope's folder-id query to ConversationQuery.ReachAsync on a fresh context and
    /// returns its result unchanged.
    /// </summary>
    public Task<ConversationReach> GetReachAsync(MailListScope scope, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(async () =>
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            ConversationReach reach =
                await ConversationQuery.ReachAsync(db, FolderIds(db, scope), cancellationToken);
            m_logger.LogDebug("Read the reach of {Scope} (pool thread {OnPool})", scope, Thread.CurrentThread.IsThreadPoolThread);
            return reach;
        }, cancellationToken));

    /// <summary>
    /// Kept as an IQueryable, so callers can either compose it into a larger query or read it into
    /// a list, as InScopeAsync does.
    /// </summary>
    internal static IQueryable<int> FolderIds(MailDbContext db, MailListScope scope) =>
        MailFolderRoles.Folders(db, scope).Select(f => f.Id);
}
