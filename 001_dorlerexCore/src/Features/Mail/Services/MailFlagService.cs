/*
 * Mirrors read, flagged and answered changes to the IMAP server and then to the local placements,
 * in the background. Every public setter wraps WriteOnPoolAsync in Task.Run and hands the task to
 * BackgroundWork. That method maps the flag, queues the write on this instance's own SerialQueue
 * and always notes changed counts afterwards. The queued write loads the placements and groups
 * them by account, then by folder. For each folder it checks UIDVALIDITY, refetches the UIDs,
 * drops vanished placements, stores the flag, updates local flags and folder counts, and saves.
 * Per-folder failures are gathered and raised once all folders were tried.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MailKit;
using MailKit.Net.Imap;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Flag changes — read/flagged/answered — on the server and, in the same motion, locally. The comment's reply
/// (docs/Original_comment_20260503.md) is not a request screen: the surface applies the change to what it shows
/// at once, and this service mirrors it to the server afterwards, best effort and observable — a failure is
/// logged and raised as a notification, never thrown into the gesture and never allowed to snap the display back.
/// </summary>
public sealed class MailFlagService
{
    readonly ImapSessionProvider m_sessions;
    readonly IDbContextFactory<MailDbContext> m_dbFactory;
    readonly MailFolderQuery m_folders;
    readonly BackgroundWork m_background;
    readonly SerialQueue m_queue;
    readonly ILogger<MailFlagService> m_logger;

    public MailFlagService(ImapSessionProvider sessions, IDbContextFactory<MailDbContext> dbFactory, MailFolderQuery folders,
        BackgroundWork background, ILogger<SerialQueue> queueLogger, ILogger<MailFlagService> logger)
    {
        m_sessions = sessions;
        m_dbFactory = dbFactory;
        m_folders = folders;
        m_background = background;
        // Built here, not injected, so each MailFlagService has a queue of its own and all its
        // writes pass through that one queue.
        m_queue = new SerialQueue(queueLogger);
        m_logger = logger;
    }

    /// <summary>
    /// Task.Run takes the whole write off the caller's thread. The token also goes to Task.Run, so
    /// a token that is already cancelled means the write never starts.
    /// </summary>
    public Task SetSeenAsync(int placementId, bool seen, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => WriteOnPoolAsync([placementId], MailMessageFlags.Seen, seen, cancellationToken), cancellationToken));

    public Task SetSeenAsync(IReadOnlyList<int> placementIds, bool seen, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => WriteOnPoolAsync(placementIds, MailMessageFlags.Seen, seen, cancellationToken), cancellationToken));

    public Task SetFlaggedAsync(IReadOnlyList<int> placementIds, bool flagged, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => WriteOnPoolAsync(placementIds, MailMessageFlags.Flagged, flagged, cancellationToken), cancellationToken));

    /// <summary>Marks a placement answered (<c>\Answered</c>), the turn of a send: the open turn
    /// is posted locally at once, and this keeps the server in step. Only ever set, never cleared
    /// — a user may have answered elsewhere, and that is not ours to undo.</summary>
    public Task SetAnsweredAsync(int placementId, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => WriteOnPoolAsync([placementId], MailMessageFlags.Answered, true, cancellationToken), cancellationToken));

    /// <summary>
    /// Sets or clears one flag on every placement given — the general operation behind
    /// <see cref="SetSeenAsync"/>, <see cref="SetFlaggedAsync"/> and <see cref="SetAnsweredAsync"/>,
    /// and the whole of the Reopen verb: clearing <c>Answered</c> on the turn and on everything it
    /// told shows the conversation posted, through the one place that was always meant to hold.
    /// (<c>Draft</c> is stored by the mirror but is not a set/clear flag: a thread yourself wrote
    /// is never unreplied.)
    /// </summary>
    public Task SetAsync(IReadOnlyList<int> placementIds, MailMessageFlags flag, bool set, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => WriteOnPoolAsync(placementIds, flag, set, cancellationToken), cancellationToken));

    /// <summary>
    /// Only the exact Seen, Flagged or Answered values map. Draft, or a combination of flags,
    /// throws here, inside the background task.
    /// </summary>
    static MessageFlags ServerFlag(MailMessageFlags flag) => flag switch
    {
        MailMessageFlags.Seen => MessageFlags.Seen,
        MailMessageFlags.Flagged => MessageFlags.Flagged,
        MailMessageFlags.Answered => MessageFlags.Answered,
        _ => throw new ArgumentOutOfRangeException(nameof(flag), flag, "No server flag stands for this one.")
    };

    async Task WriteOnPoolAsync(IReadOnlyList<int> placementIds, MailMessageFlags localFlag, bool add, CancellationToken cancellationToken)
    {
        // Mapped before the empty check, so an unmappable flag fails even for an empty list.
        MessageFlags serverFlag = ServerFlag(localFlag);

        if (placementIds.Count == 0)
        {
            // An empty list never reaches the queue and skips NoteCountsChanged.
            return;
        }

        try
        {
            // The one command pipe: the write runs whenever the pipe grants a slot; foreground
            // acts still preempt it.
            await m_queue.EnqueueAsync(() => WriteQueuedAsync(placementIds, serverFlag, localFlag, add, cancellationToken));
        }
        finally
        {
            // This sits in finally so counts are noted even when the queued write throws or is
            // cancelled, since rows may already have been changed or dropped by then.
            m_folders.NoteCountsChanged();
        }
    }

    async Task WriteQueuedAsync(IReadOnlyList<int> placementIds, MessageFlags serverFlag, MailMessageFlags localFlag, bool add, CancellationToken cancellationToken)
    {
        // A fresh context is created per queued write and disposed when it ends. The entities
        // loaded below are tracked by it, so every later save writes their changes.
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        // Folder and Message are included because grouping reads Message.AccountId and the Folder
        // entity. Ids with no row are silently absent from the result.
        List<MailFolderMessageEntity> placements = await db.MailFolderMessages
            .Include(p => p.Folder)
            .Include(p => p.Message)
            .Where(p => placementIds.Contains(p.Id))
            .ToListAsync(cancellationToken);

        if (placements.Count == 0)
        {
            // This is raised only when no id matched. If some ids are missing, the write goes on
            // with those that were found.
            throw new InvalidOperationException($"None of the {placementIds.Count} message placement(s) were found.");
        }

        int written = 0;

        // One write failing on a folder that vanished is one write lost and the rest kept: a flag
        // change reverses; the notification is the repair. Rows
        // are reverified inside the loops — a sync mid-write must not be clobbered.
        var failures = new FolderWriteFailures();

        // One connection per account, the folders in turn (StoreAsync is per folder), UIDs in ranges.
        foreach (IGrouping<int, MailFolderMessageEntity> perAccount in placements.GroupBy(p => p.Message.AccountId))
        {
            MailAccountEntity account = await db.MailAccounts.FirstAsync(a => a.Id == perAccount.Key, cancellationToken);
            // Grouping by the Folder entity works because a tracking query gives one instance per
            // folder row, so placements of the same folder share a key.
            List<IGrouping<MailFolderEntity, MailFolderMessageEntity>> byFolder = perAccount.GroupBy(p => p.Folder).ToList();

            await m_sessions.UseAsync(account, async (client, token) =>
            {
                foreach (IGrouping<MailFolderEntity, MailFolderMessageEntity> group in byFolder)
                {
                    // The += runs only after WriteFolderAsync returns, so a failing folder adds
                    // nothing to written.
                    await failures.WriteAsync(async () => written += await WriteFolderAsync(db, client, group.Key,
                        [.. group], serverFlag, localFlag, add, token));
                }
            }, cancellationToken);
        }

        m_logger.LogDebug("Wrote {Flag} to {Written} of {Count} placement(s) (pool thread {OnPool})",
            serverFlag, written, placements.Count, Thread.CurrentThread.IsThreadPoolThread);

        // Raised after the debug log, so the totals are logged even when a folder failed; written
        // is passed along with the failures.
        failures.ThrowIfAny(written);
    }

    async Task<int> WriteFolderAsync(MailDbContext db, ImapClient client, MailFolderEntity folder,
        IReadOnlyList<MailFolderMessageEntity> placements, MessageFlags serverFlag, MailMessageFlags localFlag, bool add, CancellationToken cancellationToken)
    {
        IMailFolder imapFolder = await client.GetFolderAsync(folder.ServerId, cancellationToken);
        
        // Read-write access is needed for the STORE below.
        await imapFolder.OpenAsync(FolderAccess.ReadWrite, cancellationToken);

        // UIDVALIDITY is checked before anything is stored against the UIDs below: a rebuilt
        // folder would make them address other mail. The only legitimate mismatch is a folder
        // with no recorded validity — a legacy database predating schema 17 — which is ADOPTED
        // (a server that reports several folders as identical is possible; first use must not be
        // mistaken for a rebuild). Anything recorded and different is a rebuild: nothing is
        // written to the folder and the placements are dropped at once — the flag shows what the
        // user asked for, and the next sync reconciles it with whatever the server holds.
        long uidValidity = imapFolder.UidValidity;

        if (folder.UidValidity == 0)
        {
            m_logger.LogInformation("Adopting UIDVALIDITY {UidValidity} for folder {Folder}", uidValidity, folder.ServerId);

            // Adoption is only set on the tracked entity here; the save after the store persists
            // it.
            folder.UidValidity = uidValidity;
        }
        else if (folder.UidValidity != uidValidity)
        {
            db.MailFolderMessages.RemoveRange(placements);

            // Saved before throwing, so the dropped placements stay dropped. The recorded value
            // stays, so the next sync finds the rebuild and reads the folder anew. The exception
            // carries both numbers.
            await db.SaveChangesAsync(cancellationToken);

            throw new MailUidValidityChangedException(folder.ServerId, folder.UidValidity, uidValidity);
        }

        // Keyed by UID within this one folder; two placements with the same ImapUid would make
        // ToDictionary throw.
        Dictionary<UniqueId, MailFolderMessageEntity> byUid = placements.ToDictionary(p => new UniqueId((uint)p.ImapUid));

        // Reverify before writing: a message moved away mid-session is
        // dropped, not silently re-flagged. An empty fetch is how MailKit reports UIDs that no
        // longer exist, so FetchAsync doubles as the reverification.
        IList<IMessageSummary> live = await imapFolder.FetchAsync(byUid.Keys.ToList(), new FetchRequest(MessageSummaryItems.UniqueId), cancellationToken);
        List<UniqueId> liveUids = [.. live.Select(summary => summary.UniqueId)];

        foreach ((UniqueId uid, MailFolderMessageEntity placement) in byUid.Where(entry => !liveUids.Contains(entry.Key)))
        {
            // Only marked for removal here; the next save persists it.
            db.MailFolderMessages.Remove(placement);

            m_logger.LogWarning("Dropped placement {PlacementId}: uid {Uid} is no longer in {Folder}", placement.Id, uid.Id, folder.ServerId);
        }

        // All of them missing: the snapshot was a page of messages, the other provider moved
        // them all, and StoreAsync threw on the empty list. Drop the whole snapshot, save, and
        // speak.
        if (liveUids.Count == 0)
        {
            // Used only to name one placement in the exception.
            MailFolderMessageEntity first = placements[0];

            await RemovalSaveWriter.SaveAsync(db, cancellationToken);

            throw new MailMessageMissingException(first.Id, first.ImapUid, folder.ServerId);
        }

        // Silent asks the server not to send back the resulting flags. The action adds or removes
        // the one flag according to add.
        MailKit.StoreFlagsRequest request = new(add ? StoreAction.Add : StoreAction.Remove, serverFlag) { Silent = true };

        await imapFolder.StoreAsync(liveUids, request, cancellationToken);

        // StoreAsync confirms the server took the order; the mirror follows the order, still here.
        int changed = 0;

        foreach (UniqueId uid in liveUids)
        {
            MailFolderMessageEntity placement = byUid[uid];
            MailMessageFlags before = placement.Flags;

            // Example: clearing Flagged on Seen|Flagged leaves Seen and counts as a change.
            // Clearing it where it was not set leaves Flags equal and adds nothing.
            placement.Flags = add ? placement.Flags | localFlag : placement.Flags & ~localFlag;

            if (placement.Flags != before)
            {
                changed++;
            }
        }

        // What just changed is already answered as a fact — the icons toggled when the mirror
        // flipped — and the folder's counts say what that looks like elsewhere: once, for every
        // flag change rather than once per surface that shows the flag.
        AdjustRecordedCounts(folder, localFlag, add, changed);

        // One save covers everything pending for this folder: an adopted UIDVALIDITY, removed
        // placements, new flags and adjusted counts.
        await db.SaveChangesAsync(cancellationToken);

        m_logger.LogInformation("{Action} {Flag} on {Count} placement(s) in {Folder}",
            add ? "Set" : "Cleared", serverFlag, liveUids.Count, folder.ServerId);

        // Returns how many live UIDs were stored, not how many local flags changed.
        return liveUids.Count;
    }

    static void AdjustRecordedCounts(MailFolderEntity folder, MailMessageFlags flag, bool add, int changed)
    {
        if (changed == 0)
        {
            return;
        }

        // The recording keeps the folder's own bookkeeping honest; it never opens the folder,
        // so these converge on the next sync rather than being asserted as truth. Answered is
        // not recorded as a folder count (MailFolderEntity's ServerUnread/ServerFlagged only).
        if (flag == MailMessageFlags.Seen)
        {
            // Setting Seen lowers the unread count, and clearing it raises it. Example:
            // ServerUnread 2 with 5 rows marked read gives Math.Max(0, -3) = 0.
            folder.ServerUnread = Math.Max(0, folder.ServerUnread + (add ? -changed : changed));
        }
        else if (flag == MailMessageFlags.Flagged)
        {
            // Flagged runs the other way: setting raises the count and clearing lowers it, again
            // floored at zero.
            folder.ServerFlagged = Math.Max(0, folder.ServerFlagged + (add ? changed : -changed));
        }
    }
}
