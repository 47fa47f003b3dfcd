/*
 * Moves and permanently deletes stored message placements by writing to the IMAP server first and
 * then updating the EF Core store through a fresh context per operation. Each public entry point
 * runs its work on the thread pool and registers the task with the background tracker. The move
 * path reads placements, asks the planner to split them into same-account groups and cross-account
 * transfers, and carries them out in that order. Every write by cached UID first checks the
 * folder's UIDVALIDITY and confirms each UID is still on the server, dropping placements whose
 * UIDs are gone. After the writes finish, a detached read-back refreshes each destination folder.
 */
using dorlerex.Core.Common;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Mail;

using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

using MailKit;
using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Moves messages between folders, on the server and in the store.
///
/// Within one account the move is an IMAP MOVE of the cached UIDs, after checking that the
/// folder's UIDVALIDITY still matches and that each cached UID is still present. Moving to a
/// folder on another account uploads, confirms, and only then removes the source.
///
/// Every IMAP call runs on a threadpool thread through the session provider's <c>UseAsync</c>.
/// Store writes that remove placements go through <c>RemovalSaveWriter</c>.
/// </summary>
public sealed class MailMoveService
{
    /// <summary>
    /// Connection source for every server call; work runs inside its UseAsync callback with the
    /// callback's own token.
    /// </summary>
    private readonly ImapSessionProvider m_sessions;
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    /// <summary>
    /// Only told that folder counts changed, after placements were removed or moved.
    /// </summary>
    private readonly MailFolderQuery m_folders;
    private readonly MailTransferService m_transfers;
    private readonly FolderReadBack m_folderReadBack;
    /// <summary>
    /// Tracks each public operation's task and also holds the detached catch-up read after a move.
    /// </summary>
    private readonly BackgroundWork m_background;
    /// <summary>
    /// Also holds the detached catch-up task, beside the background tracker.
    /// </summary>
    private readonly PendingReadBacks m_readBacks;
    private readonly ILogger<MailMoveService> m_logger;

    public MailMoveService(
        ImapSessionProvider sessions,
        IDbContextFactory<MailDbContext> dbFactory,
        MailFolderQuery folders,
        MailTransferService transfers,
        FolderReadBack folderReadBack,
        BackgroundWork background,
        PendingReadBacks readBacks,
        ILogger<MailMoveService> logger)
    {
        m_sessions = sessions;
        m_dbFactory = dbFactory;
        m_folders = folders;
        m_transfers = transfers;
        m_folderReadBack = folderReadBack;
        m_background = background;
        m_readBacks = readBacks;
        m_logger = logger;
    }

    /// <summary>Move to the account's Trash.</summary>
    public Task<MailMoveOutcome> MoveToTrashAsync(
        IReadOnlyList<int> placementIds, CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(
            () => MoveOnPoolAsync(placementIds, new MailFolderTarget.Role(MailFolderRole.Trash), cancellationToken),
            cancellationToken));

    /// <summary>
    /// Move placements back to each account's Inbox. The same move; only the target
    /// differs.
    /// </summary>
    public Task<MailMoveOutcome> RestoreFromTrashAsync(
        IReadOnlyList<int> placementIds, CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(
            () => MoveOnPoolAsync(placementIds, new MailFolderTarget.Role(MailFolderRole.Inbox), cancellationToken),
            cancellationToken));

    /// <summary>Move to the account's Archive.</summary>
    public Task<MailMoveOutcome> MoveToArchiveAsync(
        IReadOnlyList<int> placementIds, CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(
            () => MoveOnPoolAsync(placementIds, new MailFolderTarget.Role(MailFolderRole.Archive), cancellationToken),
            cancellationToken));

    /// <summary>
    /// Delete for good: expunge each placement from its folder on the server, by UID, and
    /// remove the placements from the store, adjusting the folders' counts.
    /// </summary>
    public Task<int> DeleteForeverAsync(
        IReadOnlyList<int> placementIds, CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(() => DeleteForeverOnPoolAsync(placementIds, cancellationToken), cancellationToken));

    /// <summary>Move to any folder the target resolves to.</summary>
    public Task<MailMoveOutcome> MoveAsync(
        IReadOnlyList<int> placementIds, MailFolderTarget target, CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(
            () => MoveOnPoolAsync(placementIds, target, cancellationToken),
            cancellationToken));

    /// <summary>Take uploaded copies back to the Trash of the accounts they went to.</summary>
    public Task<int> TakeBackCopiesAsync(
        IReadOnlyList<UploadedCopy> copies, CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(() => TakeBackCopiesOnPoolAsync(copies, cancellationToken), cancellationToken));

    /// <summary>
    /// Expunges on each placement's own folder, account by account, then removes the
    /// placements that were confirmed on the server. Returns how many were removed.
    /// </summary>
    private async Task<int> DeleteForeverOnPoolAsync(
        IReadOnlyList<int> placementIds, CancellationToken cancellationToken)
    {
        // An empty list returns before any store context is opened.
        if (placementIds.Count == 0)
        {
            return 0;
        }
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Ids that match no row are simply absent from the result. Folder and Message are loaded
        // because the loop groups by the message's account and by the folder entity.
        var placements = await db.MailFolderMessages
            .Include(p => p.Folder)
            .Include(p => p.Message)
            .Where(p => placementIds.Contains(p.Id))
            .ToListAsync(cancellationToken);
        // Every requested id was already gone from the store, so nothing is touched on the server.
        if (placements.Count == 0)
        {
            return 0;
        }
        // Running total across all accounts. It is increased only after a group's removals are
        // saved, so it also serves as the exception's Done count.
        int removed = 0;
        // One session per account, one account after the other.
        foreach (var perAccount in placements.GroupBy(p => p.Message.AccountId))
        {
            // FirstAsync throws when the account row no longer exists, which aborts this account
            // and every later one.
            var account = await db.MailAccounts.FirstAsync(a => a.Id == perAccount.Key, cancellationToken);
            // Grouping by the Folder entity works because one tracking context returns a single
            // instance per folder row.
            var byFolder = perAccount.GroupBy(p => p.Folder).ToList();
            await m_sessions.UseAsync(account, async (client, token) =>
            {
                foreach (var group in byFolder)
                {
                    var imapFolder = await client.GetFolderAsync(group.Key.ServerId, token);
                    // Read-write access is required for the expunge below.
                    await imapFolder.OpenAsync(FolderAccess.ReadWrite, token);
                    // A changed UIDVALIDITY means every cached UID may now name a different
                    // message: refuse to write to them.
                    long validity = imapFolder.UidValidity;
                    // Compares the folder's stored UIDVALIDITY with the one the server reports
                    // now.
                    var verdict = ImapWriteGuard.Decide(group.Key.UidValidity, validity);
                    if (verdict == ImapWriteVerdict.Refuse)
                    {
                        // Throwing here stops this account and all later ones. Done carries the
                        // count from earlier groups, in this account or before it, that were
                        // already expunged and saved.
                        throw new MailUidValidityChangedException(
                            group.Key.ServerId, group.Key.UidValidity, validity)
                        {
                            // The groups of this run that already landed on their server.
                            Done = removed,
                        };
                    }
                    // When the guard yields a value to store, it is saved at once, so the stored
                    // validity follows the server even if a later step in this group fails.
                    if (ImapWriteGuard.ValidityToStore(verdict, validity) is { } adopted)
                    {
                        group.Key.UidValidity = adopted;
                        await db.SaveChangesAsync(token);
                    }
                    // ToDictionary throws if two placements in one folder share a cached UID.
                    var byUid = group.ToDictionary(p => p.ImapUid);
                    // Confirm each cached uid is still there before expunging it.
                    var present = await imapFolder.FetchAsync(
                        [.. byUid.Keys.Select(uid => new UniqueId((uint)uid))],
                        new FetchRequest(MessageSummaryItems.UniqueId), token);
                    // For example, cached UIDs 10, 11 and 12 with the server returning only 10 and
                    // 12 give confirmed {10, 12} and missing {11}.
                    var (confirmed, missing) = ConfirmedUids.Of(byUid.Keys, present.Select(summary => (long)summary.UniqueId.Id));
                    foreach (var uid in missing)
                    {
                        // Already gone from the server: only the stale placement is dropped.
                        db.MailFolderMessages.Remove(byUid[uid]);
                        m_logger.LogWarning(
                            "Dropped placement {PlacementId}: uid {Uid} is no longer in {Folder}",
                            byUid[uid].Id, uid, group.Key.ServerId);
                    }
                    // Every UID was already gone: only the stale placements are removed and saved.
                    // The folder counts stay as they are, because nothing left the server in this
                    // call.
                    if (confirmed.Count == 0)
                    {
                        await RemovalSaveWriter.SaveAsync(db, token);
                        continue;
                    }
                    // Cached UIDs are stored as long and narrowed to uint for MailKit's UniqueId.
                    var live = confirmed.Select(uid => new UniqueId((uint)uid)).ToList();
                    // The EXPUNGE removes exactly these messages by UID, not the whole folder.
                    await ImapExpunge.RemoveAsync(imapFolder, live, m_logger, token);
                    // Unread is counted from the cached flags before the placements are removed.
                    int unreadRemoved = confirmed.Count(uid => !byUid[uid].Flags.HasFlag(MailMessageFlags.Seen));
                    // Mutate the entity tracked by this context so the count update is saved.
                    group.Key.ServerCount = Math.Max(0, group.Key.ServerCount - live.Count);
                    // Counts are clamped at zero. A stored ServerCount of 1 with 3 messages
                    // expunged gives 0, not -2.
                    group.Key.ServerUnread = Math.Max(0, group.Key.ServerUnread - unreadRemoved);
                    foreach (var uid in confirmed)
                    {
                        db.MailFolderMessages.Remove(byUid[uid]);
                    }
                    // One save per folder group, so a failure in a later group leaves the earlier
                    // groups' removals in place.
                    await RemovalSaveWriter.SaveAsync(db, token);
                    // Only expunged messages count. Stale placements dropped above are not
                    // included in the result.
                    removed += live.Count;
                    m_logger.LogInformation("Expunged {Count} message(s) from {Folder}", live.Count, group.Key.ServerId);
                }
            }, cancellationToken);
        }
        if (removed > 0)
        {
            // Listeners are notified once per call, and only when the server actually lost
            // messages.
            m_folders.NoteCountsChanged();
        }
        m_logger.LogDebug(
            "Removed {Removed} of {Count} placement(s) for good (pool thread {OnPool})",
            removed, placements.Count, Thread.CurrentThread.IsThreadPoolThread);
        // A partial run ends in the exception above instead of reaching this return.
        return removed;
    }

    /// <summary>
    /// The verb-free move: resolve <paramref name="target"/>'s folder for each account and file
    /// every placement there, same account or not. Same-account placements move on the account's
    /// session; cross-account placements go through <see cref="TransferAsync"/>. Returns what
    /// came off and, for what did not, why.
    /// </summary>
    private async Task<MailMoveOutcome> MoveOnPoolAsync(
        IReadOnlyList<int> placementIds, MailFolderTarget target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(placementIds);
        ArgumentNullException.ThrowIfNull(target);
        // Empty input returns Nothing without touching the store or the server.
        if (placementIds.Count == 0)
        {
            return MailMoveOutcome.Nothing;
        }
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var placements = await MailMovePlanReader.PlacementsAsync(db, placementIds, cancellationToken);
        // Ids were given but none were found, so the outcome reports the Gone shortfall instead of
        // Nothing.
        if (placements.Count == 0)
        {
            return MailMoveOutcome.Because(MailMoveShortfallFlags.Gone);
        }
        var folders = await MailMovePlanReader.FoldersAsync(db, placements, target, [], cancellationToken);
        // The plan separates same-account groups, cross-account transfers, accounts that have no
        // matching folder, and any shortfall, all resolved against the folders read above.
        var plan = MailMovePlanner.Plan(placements, target, folders);
        foreach (var accountId in plan.AccountsWithoutDestination)
        {
            // Those accounts' placements stay where they are. The plan's Shortfall is added to the
            // outcome below.
            m_logger.LogWarning("Account {AccountId} has no folder for {Target}; nothing was moved", accountId, target.Written);
        }

        // Same-account groups: a failing group fails alone rather than the whole batch.
        var sources = await CarryOutAsync(db, plan, cancellationToken);
        // If CarryOutAsync throws, the cross-account transfers and the catch-up read below never
        // start.
        var done = new MailMoveOutcome(sources);

        // Cross-account, sequential.
        var movedAcross = await TransferAllAsync(plan, cancellationToken);
        // The outcome sums the same-account sources, the cross-account results and the plan's
        // shortfall.
        var outcome = done + movedAcross + MailMoveOutcome.Because(plan.Shortfall);
        // Post-move catch-up read, detached: the caller only waits on the writes.
        var catchUp = CatchUpAsync(plan, CancellationToken.None);
        m_readBacks.Hold(catchUp);
        m_background.Hold(catchUp, "reading a folder back after a move");
        m_logger.LogDebug(
            "Moved {Moved} of {Count} placement(s) to {Target} (pool thread {OnPool})",
            outcome.Moved, placements.Count, target.Written, Thread.CurrentThread.IsThreadPoolThread);
        // Returns as soon as the writes end; the catch-up may still be running.
        return outcome;
    }

    /// <summary>
    /// Brings each freshly written destination folder back into the store once the writes are
    /// done, one destination (account, folder id) after the other.
    ///
    /// <p><b>CancellationToken.None, on purpose:</b> the move already succeeded on the server; the
    /// caller going away must not abandon the read-back.</p>
    /// </summary>
    private async Task CatchUpAsync(MailMovePlan plan, CancellationToken cancellationToken)
    {
        // Destinations are read one after another. An exception in one read-back ends the loop and
        // faults the detached task, so later destinations are not read.
        foreach (var (accountId, folderId) in plan.Destinations)
        {
            await m_folderReadBack.ReadBackAsync(accountId, folderId, "after a move", cancellationToken);
        }
    }

    /// <summary>
    /// Walks the cross-account plans in order, one <see cref="TransferAsync"/> at a time,
    /// and sums their outcomes.
    /// </summary>
    private async Task<MailMoveOutcome> TransferAllAsync(MailMovePlan plan, CancellationToken cancellationToken)
    {
        // Starts from Nothing so a plan with no cross-account work adds nothing to the total.
        var movedAcross = MailMoveOutcome.Nothing;
        foreach (var perAccount in plan.CrossAccount)
        {
            // Sequential: an exception thrown out of one transfer skips every later one.
            movedAcross += await TransferAsync(perAccount, cancellationToken);
        }
        return movedAcross;
    }

    /// <summary>
    /// One transfer into another account: upload every message, confirm it there, and only
    /// then remove it here, so a failed move only ever duplicates mail. Copies whose source
    /// could not be removed are taken back.
    /// </summary>
    private async Task<MailMoveOutcome> TransferAsync(
        MailMoveAccountPlan perAccount,
        CancellationToken cancellationToken)
    {
        // Its own context, separate from the one the caller used to plan.
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var account = await db.MailAccounts
            .FirstOrDefaultAsync(a => a.Id == perAccount.Destination.AccountId, cancellationToken);
        // The destination account was deleted after planning: nothing is uploaded and the source
        // stays untouched.
        if (account is null)
        {
            m_logger.LogWarning(
                "Account {AccountId} is gone; nothing was uploaded to folder {FolderId}",
                perAccount.Destination.AccountId, perAccount.Destination.Id);
            return MailMoveOutcome.Because(MailMoveShortfallFlags.DestinationAccountGone);
        }
        // Every source placement id in this transfer, across all source folders, in plan order.
        var placementIds = perAccount.Groups.SelectMany(group => group.Placements).Select(placement => placement.Id)
            .ToList();
        // Confirmed copies come back in Copies. Unconfirmed uploads and the first failure come
        // back alongside them.
        var uploaded = await m_transfers.UploadAsync(perAccount, account, cancellationToken);
        var copies = uploaded.Copies;
        // The removal list is built from the attempted ids and the confirmed copies' keys, so a
        // source is only offered for removal after its upload was confirmed.
        var removable = MailTransfer.Removable(placementIds, [.. copies.Keys]);
        m_logger.LogInformation(
            "Uploaded {Confirmed} of {Attempted} message(s) to folder {FolderId} on account {DestinationAccountId}; removing {Removable} from account {AccountId}",
            copies.Count,
            placementIds.Count,
            perAccount.Destination.Id,
            perAccount.Destination.AccountId,
            removable.Count,
            perAccount.AccountId);
        // When nothing is removable, the store and server are skipped entirely. Otherwise the
        // sources go to Trash through a nested move, not an expunge.
        var removed = MailTransfer.Recorded(
            removable.Count == 0 ? [] : await RemovedAsync(removable, cancellationToken),
            perAccount.Groups.SelectMany(group => group.Placements),
            copies);
        // The outcome is built from the confirmed copies, the unconfirmed uploads and what
        // actually left the source.
        var outcome = MailTransfer.Ended(copies.Count, uploaded.Unconfirmed.Count, removed);
        // Keeps the first upload error so the caller can report why part of the transfer fell
        // short.
        outcome = outcome with { Failure = uploaded.FirstFailure };
        // Copies whose source was not removed leave the message in both places: take them back.
        var stranded = MailTransfer.Stranded(copies, removed);
        // For example, 5 copies confirmed but only 3 sources moved leaves 2 copies stranded, and
        // those 2 are taken back.
        if (stranded.Count > 0)
        {
            return await RevertAsync(perAccount, stranded, outcome, cancellationToken);
        }
        return outcome;
    }

    /// <summary>
    /// Takes the just-uploaded copies back to the Trash of the account they went to, leaving
    /// the source mail in place. A failure is logged and never reaches the caller.
    /// </summary>
    private async Task<MailMoveOutcome> RevertAsync(
        MailMoveAccountPlan perAccount,
        IReadOnlyList<UploadedCopy> stranded,
        MailMoveOutcome outcome,
        CancellationToken cancellationToken)
    {
        m_logger.LogWarning(
            "{Count} message(s) are in both places: the source on account {AccountId} would not let go, so the copies uploaded to folder {FolderId} are being taken back",
            outcome.InBothPlaces,
            perAccount.AccountId,
            perAccount.Destination.Id);
        try
        {
            // The take-back is itself a move to Trash through MoveOnPoolAsync, using the copies'
            // own accounts.
            int reverted = await TakeBackCopiesOnPoolAsync(stranded, cancellationToken);
            // Folds the number of copies taken back into the transfer's outcome.
            return MailTransfer.TakenBack(outcome, reverted);
        }
        catch (Exception ex)
        {
            // The mail is in both accounts and the move did not finish.
            m_logger.LogWarning(ex, "Taking the uploaded copies back failed; both copies remain");
            // Any exception, cancellation included, is swallowed here. The outcome is returned
            // unchanged, still counting the mail as in both places.
            return outcome;
        }
    }

    /// <summary>
    /// Moves just-uploaded copies to the Trash of the accounts they went to: reads each
    /// destination folder back, finds the copies' placements, and moves them. Returns how
    /// many were moved.
    /// </summary>
    private async Task<int> TakeBackCopiesOnPoolAsync(
        IReadOnlyList<UploadedCopy> copies, CancellationToken cancellationToken)
    {
        // Null is rejected; an empty list returns 0 without opening a context.
        ArgumentNullException.ThrowIfNull(copies);
        if (copies.Count == 0)
        {
            return 0;
        }
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Several copies in one folder lead to a single read-back of that folder.
        var folderIds = copies.Select(copy => copy.FolderId).Distinct().ToList();
        // The destination folders' ids and the accounts that own them.
        var destinationFolders = await db.MailFolders
            .Where(folder => folderIds.Contains(folder.Id))
            .Select(folder => new { folder.Id, folder.AccountId })
            .ToListAsync(cancellationToken);
        // Read each destination back first, so the copies' placements are in the store.
        foreach (var destination in destinationFolders)
        {
            // Unlike the catch-up after a move, this read-back honours the caller's token and runs
            // before the lookup, so the copies' placements exist in the store. Copies whose folder
            // row is missing are never read back.
            await m_folderReadBack.ReadBackAsync(destination.AccountId, destination.Id, "to find uploaded copies", cancellationToken);
        }
        // The result is passed to MoveOnPoolAsync, so it is a list of placement ids for the copies
        // that were found.
        var reverts = await UploadedCopies.PlacementsAsync(db, copies, cancellationToken);
        if (reverts.Count == 0)
        {
            // Nothing is moved, so the copies stay in the destination folders.
            m_logger.LogWarning("None of {Count} uploaded copies can be addressed; leaving them in place", copies.Count);
            return 0;
        }
        // Only the moved count is returned; any shortfall in this nested move is not passed on.
        var outcome = await MoveOnPoolAsync(reverts, new MailFolderTarget.Role(MailFolderRole.Trash), cancellationToken);
        return outcome.Moved;
    }

    /// <summary>
    /// Moves the transferred source placements to Trash and returns where they were moved from.
    /// A failure is logged, and only the sources whose placements have left the store count as
    /// removed.
    /// </summary>
    private async Task<IReadOnlyList<MovedFrom>> RemovedAsync(
        IReadOnlyList<int> placementIds, CancellationToken cancellationToken)
    {
        // The nested move may throw from CarryOutAsync; that is caught here instead of ending the
        // transfer.
        List<MailFolderMessageEntity> before = [];
        try
        {
            await using (var readDb = await m_dbFactory.CreateDbContextAsync(cancellationToken))
            {
                before = await readDb.MailFolderMessages
                    .Include(p => p.Folder)
                    .Where(p => placementIds.Contains(p.Id))
                    .ToListAsync(cancellationToken);
            }
            var pass = await MoveOnPoolAsync(placementIds, new MailFolderTarget.Role(MailFolderRole.Trash), cancellationToken);
            // Only the sources that actually moved are returned, so a partial move still counts as
            // a partial removal.
            return pass.Sources;
        }
        catch (Exception ex)
        {
            m_logger.LogWarning(ex, "Removing {Count} source copies failed", placementIds.Count);
            // Sources whose placements already left the store count as removed; every other
            // confirmed copy counts as stranded and the caller takes it back.
            if (before.Count == 0)
            {
                return [];
            }
            await using var db = await m_dbFactory.CreateDbContextAsync(CancellationToken.None);
            var left = await db.MailFolderMessages
                .Where(p => placementIds.Contains(p.Id))
                .Select(p => p.Id)
                .ToListAsync(CancellationToken.None);
            return [.. before.Where(p => !left.Contains(p.Id)).Select(p => MovedFrom.Of(p, p.Folder))];
        }
    }

    /// <summary>
    /// Moves each same-account plan's placements to its destination folder, one session per
    /// account in turn. A failing group fails alone; the failures are thrown together at the end.
    /// </summary>
    /// <returns> What was actually moved, at each source. </returns>
    private async Task<IReadOnlyList<MovedFrom>> CarryOutAsync(
        MailDbContext db, MailMovePlan plan, CancellationToken cancellationToken)
    {
        // Filled by every group that succeeds, including those in accounts processed before a
        // failure.
        var sources = new List<MovedFrom>();
        // Collects group errors so one bad folder does not stop the others.
        var failures = new FolderWriteFailures();
        foreach (var perAccount in plan.SameAccount)
        {
            // A missing account throws outside the per-group wrapper, so it ends the whole call.
            var account = await db.MailAccounts.FirstAsync(a => a.Id == perAccount.AccountId, cancellationToken);
            await m_sessions.UseAsync(account, async (client, token) =>
            {
                // The destination folder is resolved once per account and shared by all of that
                // account's source groups.
                var destination = await client.GetFolderAsync(perAccount.Destination.ServerId, token);
                foreach (var group in perAccount.Groups)
                {
                    // Per group: an error fails this group alone, not the batch.
                    await failures.WriteAsync(async () =>
                    {
                        // Groups run one at a time because each write is awaited, so adding to the
                        // shared list needs no locking. A group that throws adds nothing.
                        sources.AddRange(await MoveFolderAsync(
                                db,
                                client,
                                group.Source,
                                destination,
                                group.Placements,
                                perAccount.TakesEveryFolder,
                                token));
                    });
                }
            }, cancellationToken);
        }
        // Called after all accounts, with the number of sources that did move, so failures surface
        // only once every group has been tried.
        failures.ThrowIfAny(sources.Count);
        return sources;
    }

    /// <summary>
    /// One source folder: check its UIDVALIDITY, confirm the cached uids, move them on the
    /// server, then remove the placements from the store and adjust the folder's counts.
    /// </summary>
    /// <param name="folder">The folder the messages leave.</param>
    /// <param name="destination">The folder they go to, on the same account.</param>
    /// <param name="takesEveryFolder">
    /// Whether the same messages' placements in every other folder are removed too after the move.
    /// </param>
    private async Task<IReadOnlyList<MovedFrom>> MoveFolderAsync(
        MailDbContext db,
        ImapClient client,
        MailFolderEntity folder,
        MailKit.IMailFolder destination,
        IReadOnlyList<MailFolderMessageEntity> placements,
        bool takesEveryFolder,
        CancellationToken cancellationToken)
    {
        var imapFolder = await client.GetFolderAsync(folder.ServerId, cancellationToken);
        // Read-write access is needed for the move, which removes the messages from this folder.
        await imapFolder.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
        // Every write below is by cached UID, and a changed UIDVALIDITY means those uids
        // may name other messages now.
        long validity = imapFolder.UidValidity;
        var validityVerdict = ImapWriteGuard.Decide(folder.UidValidity, validity);
        if (validityVerdict == ImapWriteVerdict.Refuse)
        {
            // Unlike the delete path, nothing is saved before this throw and no partial count is
            // attached. In CarryOutAsync only this group fails.
            throw new MailUidValidityChangedException(folder.ServerId, folder.UidValidity, validity);
        }

        if (ImapWriteGuard.ValidityToStore(validityVerdict, validity) is { } adopted)
        {
            m_logger.LogInformation("Adopting UIDVALIDITY {UidValidity} for folder {Folder}", validity, folder.ServerId);
            // The adopted value only changes the tracked entity. It is written by the next
            // RemovalSaveWriter save on this shared context, not immediately as in the delete
            // path.
            folder.UidValidity = adopted;
        }
        // ToDictionary throws on duplicate cached UIDs within the group.
        var byUid = placements.ToDictionary(p => p.ImapUid);
        var uids = byUid.Keys.Select(uid => new UniqueId((uint)uid)).ToList();
        // Confirm each cached uid is still there before moving it.
        var present = await imapFolder.FetchAsync(
            uids, new FetchRequest(MessageSummaryItems.UniqueId), cancellationToken);
        // For example, cached UIDs 7 and 8 with only 8 on the server give confirmed {8} and
        // missing {7}: 7's placement is dropped and 8 moves.
        var (confirmed, missing) = ConfirmedUids.Of(byUid.Keys, present.Select(summary => (long)summary.UniqueId.Id));
        foreach (var uid in missing)
        {
            // Drop the stale placement; the rest still move.
            db.MailFolderMessages.Remove(byUid[uid]);
            m_logger.LogWarning(
                "Dropped placement {PlacementId}: uid {Uid} is no longer in {Folder}",
                byUid[uid].Id, uid, folder.ServerId);
        }
        if (confirmed.Count == 0)
        {
            // The error names the group's first placement, which may or may not be one of those
            // just dropped.
            var first = placements[0];
            // The stale removals are saved before the throw, so they survive even though this
            // group fails.
            await RemovalSaveWriter.SaveAsync(db, cancellationToken);
            throw new MailMessageMissingException(first.Id, first.ImapUid, folder.ServerId);
        }
        var live = confirmed.Select(uid => new UniqueId((uint)uid)).ToList();
        // The server move happens before any placement removal is saved, so a failure here leaves
        // the moved placements in the store.
        await imapFolder.MoveToAsync(live, destination, cancellationToken);
        var moved = new List<MovedFrom>(confirmed.Count);
        int unreadMoved = 0;
        foreach (var uid in confirmed)
        {
            var placement = byUid[uid];
            // The source is recorded before the placement is removed, for the caller's outcome.
            moved.Add(MovedFrom.Of(placement, folder));
            if (!placement.Flags.HasFlag(MailMessageFlags.Seen))
            {
                ++unreadMoved;
            }
            db.MailFolderMessages.Remove(placement);
        }
        // Counts are the store's estimate, refreshed by the next read of the folder.
        folder.ServerCount = Math.Max(0, folder.ServerCount - live.Count);
        // Clamped at zero. A stored ServerUnread of 2 with 3 unread moved gives 0.
        folder.ServerUnread = Math.Max(0, folder.ServerUnread - unreadMoved);
        await RemovalSaveWriter.SaveAsync(db, cancellationToken);
        // Runs after the first save, so the query inside sees only the placements in other
        // folders, not the ones just removed.
        if (takesEveryFolder)
        {
            await RemoveEveryOtherPlacementAsync(
                db,
                confirmed.Select(uid => byUid[uid].MessageId).ToList(),
                cancellationToken);
            // A second save, so a failure in the wider cleanup does not undo the move already
            // saved.
            await RemovalSaveWriter.SaveAsync(db, cancellationToken);
        }
        m_logger.LogInformation(
            "Moved {Count} message(s) from {Folder} to {Destination}",
            live.Count, folder.ServerId, destination.FullName);
        if (live.Count > 0)
        {
            m_folders.NoteCountsChanged();
        }
        // Only confirmed messages appear; dropped stale placements are not counted as moved.
        return moved;
    }

    /// <summary>
    /// Removes the given messages' remaining placements from every folder that still holds
    /// them, with each folder's counts adjusted.
    /// </summary>
    private static async Task RemoveEveryOtherPlacementAsync(
        MailDbContext db, IReadOnlyList<int> messageIds, CancellationToken cancellationToken)
    {
        // Matches by MessageId in every folder. For example, a message moved out of Inbox that
        // also sits in another folder loses that other placement here.
        var elsewhere = await db.MailFolderMessages
            .Include(p => p.Folder)
            .Where(p => messageIds.Contains(p.MessageId))
            .ToListAsync(cancellationToken);
        // One RemoveRange per folder, with its counts adjusted.
        foreach (var group in elsewhere.GroupBy(p => p.Folder))
        {
            int unread = group.Count(p => !p.Flags.HasFlag(MailMessageFlags.Seen));
            // Clamped at zero, like the other count adjustments. Nothing is saved here; the caller
            // saves right after.
            group.Key.ServerCount = Math.Max(0, group.Key.ServerCount - group.Count());
            group.Key.ServerUnread = Math.Max(0, group.Key.ServerUnread - unread);
            db.MailFolderMessages.RemoveRange(group);
        }
    }
}
