/*
 * Turns a user's mail actions into pending writes, queued per account and keyed to a placement
 * subject. Each public method checks its arguments, runs the work on a pool thread through
 * Task.Run, and hands that task to the background tracker. The private pool methods then read
 * stored placements through their own database contexts, along with a fresh overlay of moves
 * already queued, so that a new write follows a message to where a queued move puts it. Moves are
 * planned by the move planner. Undoing a move checks each source against a snapshot of the queue
 * and then moves the message back, undoes a pending cross-account move, or reports the source as
 * landed or already back.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Queues mail changes for later uploading. One method for each kind of change.
/// </summary>
public sealed class MailQueueWriter
{
    private readonly PendingWrites m_queue;
    /// <summary>
    /// Every operation reads a new overlay when it starts, so writes queued by earlier calls are
    /// taken into account.
    /// </summary>
    private readonly MailWriteOverlayReader m_overlay;
    /// <summary>
    /// Each operation opens its own context and disposes it when it ends, so no context is shared
    /// between pool threads.
    /// </summary>
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly BackgroundWork m_background;

    public MailQueueWriter(
        PendingWrites queue,
        MailWriteOverlayReader overlay,
        IDbContextFactory<MailDbContext> dbFactory,
        BackgroundWork background)
    {
        m_queue = queue;
        m_overlay = overlay;
        m_dbFactory = dbFactory;
        m_background = background;
    }

    /// <summary>
    /// Queues setting or clearing a flag, such as seen, flagged or answered, on each placement.
    ///
    /// Takes placement ids, each one naming a message in its folder. Returns how many of them were found.
    /// </summary>
    public Task<int> FlagAsync(
        IReadOnlyList<int> placementIds, MailMessageFlags flag, bool set, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(placementIds);

        // If the token is already cancelled, Task.Run cancels the task without running the
        // delegate.
        return m_background.Track(Task.Run(
            () => FlagOnPoolAsync(placementIds, flag, set, cancellationToken),
            cancellationToken));
    }

    /// <summary>
    /// Queues moving each placement into the target folder.
    /// Returns what was queued, together with what could not be moved.
    /// </summary>
    public Task<MailMoveOutcome> MoveAsync(
        IReadOnlyList<int> placementIds, MailFolderTarget target, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(placementIds);
        ArgumentNullException.ThrowIfNull(target);

        return m_background.Track(Task.Run(
            () => MoveOnPoolAsync(placementIds, target, cancellationToken),
            cancellationToken));
    }

    /// <summary>
    /// Queues deleting each placement for good.
    /// Do not use this method if you want to move it to trash.
    ///
    /// Takes placement ids, each one naming a message in its folder. Returns how many of them were found.
    /// </summary>
    public Task<int> DeleteForeverAsync(IReadOnlyList<int> placementIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(placementIds);

        return m_background.Track(Task.Run(
            () => DeleteForeverOnPoolAsync(placementIds, cancellationToken),
            cancellationToken));
    }

    /// <summary>
    /// Applies what the user chose to undo: the same thing as <see cref="MoveAsync" />, pointed back at the
    /// folders in <paramref name="sources" />.
    ///
    /// Each source carries the folder the message moved out of, and the placement of the message it moved
    /// into.
    /// Returns a <see cref="MailMoveBackOutcome" />.
    /// </summary>
    public Task<MailMoveBackOutcome> MoveBackAsync(
        IReadOnlyList<MovedFrom> sources, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sources);

        return m_background.Track(Task.Run(
            () => MoveBackOnPoolAsync(sources, cancellationToken),
            cancellationToken));
    }

    /// <summary>
    /// A placement is one message in one folder. For each stored placement, its id together with
    /// the account of its message and the folder it sits in.
    /// </summary>
    private async Task<List<(int Id, int AccountId, int FolderId)>> AccountsOfAsync(
        IReadOnlyList<int> placementIds, CancellationToken cancellationToken)
    {
        // Ids with no stored row are dropped without an error. Duplicate ids give one row, because
        // the query filters the table rather than walking the list. For example, ids [4, 4, 9]
        // where 9 is not stored give a single row for 4.
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        // Message.AccountId reaches through the navigation, so the account comes from the message,
        // not the folder.
        var rows = await db.MailFolderMessages
            .Where(p => placementIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Message.AccountId, p.FolderId })
            .ToListAsync(cancellationToken);

        return rows
            .Select(row => (row.Id, row.AccountId, row.FolderId))
            .ToList();
    }

    private async Task<int> FlagOnPoolAsync(
        IReadOnlyList<int> placementIds, MailMessageFlags flag, bool set, CancellationToken cancellationToken)
    {
        var placements = await AccountsOfAsync(placementIds, cancellationToken);
        var overlay = await m_overlay.ReadAsync(cancellationToken);
        // Only one side of the write carries the flag and the other is None. For example,
        // set=false with the seen flag gives Set=None and Cleared=seen.
        var write = set
            ? new FlagWrite(Set: flag, Cleared: MailMessageFlags.None)
            : new FlagWrite(Set: MailMessageFlags.None, Cleared: flag);

        foreach (var (placementId, accountId, _) in placements)
        {
            // Queue behind the newest placement a queued move has given the row, so the flag follows the
            // message; the row itself if none has moved it.
            var subject = PendingWriteSubject.Placement(overlay.QueuedPlacementOf(placementId));

            await m_queue.EnqueueAsync(accountId, subject, write, cancellationToken: cancellationToken);
        }

        // This counts the placements found, not the ids passed in, so missing or repeated ids
        // lower it.
        return placements.Count;
    }

    private async Task<MailMoveOutcome> MoveOnPoolAsync(
        IReadOnlyList<int> placementIds, MailFolderTarget target, CancellationToken cancellationToken)
    {
        // One context serves both plan reader calls and lives for the whole move.
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        var overlay = await m_overlay.ReadAsync(cancellationToken);
        var placements = await MailMovePlanReader.PlacementsAsync(db, placementIds, cancellationToken);

        // The folder each row is shown in: its own folder, or the one a queued move puts it in.
        // Rows the overlay shows nowhere are left out.
        var shownIn = placements
            .Select(p => (p.Id, ShownIn: overlay.ShownIn(p.Id, p.FolderId)))
            .Where(p => p.ShownIn != null)
            .ToDictionary(p => p.Id, p => p.ShownIn!.Value);

        var overlayPlacements = placements
            .Where(p => shownIn.ContainsKey(p.Id))
            .ToList();

        // When no requested row is visible, nothing is queued and the outcome reports only the
        // Gone shortfall.
        if (overlayPlacements.Count == 0)
        {
            return MailMoveOutcome.Because(MailMoveShortfallFlags.Gone);
        }

        // The shown-in folders are passed along as well, because rows moved by a queued write are
        // planned from those folders.
        var destinations = await MailMovePlanReader.FoldersAsync(
            db, overlayPlacements, target, shownIn.Values, cancellationToken);

        // Folders the overlay hides are left out.
        destinations = [.. destinations.Where(folder => !overlay.Hides(folder.Id))];

        // A row a queued move shows elsewhere is planned from the folder it is shown in.
        foreach (
            var placement in overlayPlacements.Where(
                p => !shownIn[p.Id].Equals(p.FolderId)))
        {
            // First throws unless the folder a row is shown in is among the destinations kept
            // after the Hides filter above.
            placement.Folder = destinations.First(folder => folder.Id == shownIn[placement.Id]);
            // This changes only the loaded entity, to steer the planner; this method never saves
            // the context.
            placement.FolderId = placement.Folder.Id;
        }

        var plan = MailMovePlanner.Plan(overlayPlacements, target, destinations);
        // Only a Role target whose role is Trash sets this flag; every other kind of target gives
        // false.
        var intoBin = target is MailFolderTarget.Role role && role.Value == MailFolderRole.Trash;

        var sources = new List<MovedFrom>();

        foreach (var accountPlan in plan.SameAccount.Concat(plan.CrossAccount))
        {
            // Tracks, within one account plan, which messages have already had a move queued.
            var messages = new HashSet<int>();

            foreach (var group in accountPlan.Groups)
            {
                foreach (var placement in group.Placements)
                {
                    // A plan that takes every folder queues one move per message, not one per placement.
                    if (
                        accountPlan.TakesEveryFolder
                        && !messages.Add(placement.MessageId))
                    {
                        continue;
                    }

                    // The newest placement a queued move has given the row, not the row the placements
                    // query read.
                    var queuedOn = overlay.QueuedPlacementOf(placement.Id);

                    // Queue it there, so an undo of this move waits behind the same subject.
                    await m_queue.EnqueueAsync(
                        accountPlan.AccountId,
                        PendingWriteSubject.Placement(queuedOn),
                        new MoveWrite(
                            group.Source.Id, accountPlan.Destination.Id, intoBin, placement.Message.EnvelopeMessageId),
                        cancellationToken: cancellationToken);

                    // Recording queuedOn, not the stored id, lets MoveBackAsync queue its undo on
                    // the same subject.
                    sources.Add(
                        new MovedFrom(
                            placement.MessageId, group.Source.Id, accountPlan.AccountId, PlacementId: queuedOn));
                }
            }
        }

        // Combines the queued sources with the planner's shortfall, so a partial move reports
        // both.
        return new MailMoveOutcome(sources) + MailMoveOutcome.Because(plan.Shortfall);
    }

    private async Task<int> DeleteForeverOnPoolAsync(IReadOnlyList<int> placementIds, CancellationToken cancellationToken)
    {
        var placements = await AccountsOfAsync(placementIds, cancellationToken);
        var overlay = await m_overlay.ReadAsync(cancellationToken);

        foreach (var (placementId, accountId, folderId) in placements)
        {
            // Queue behind the newest placement a queued move has given the row, so the delete follows the
            // message; the row itself if none has moved it.
            var subject = PendingWriteSubject.Placement(overlay.QueuedPlacementOf(placementId));

            // The folder passed to the delete is the stored row's folder, not the one the overlay
            // shows the row in.
            await m_queue.EnqueueAsync(accountId, subject, new DeleteForeverWrite(folderId), cancellationToken: cancellationToken);
        }

        return placements.Count;
    }

    private async Task<MailMoveBackOutcome> MoveBackOnPoolAsync(
        IReadOnlyList<MovedFrom> sources, CancellationToken cancellationToken)
    {
        var overlay = await m_overlay.ReadAsync(cancellationToken);
        // Maps placement ids to the folder a queued move out of them shows them in.
        var leaving = overlay.Leaving();

        // The account and folder of each placement that is still stored.
        var ids = sources.Where(source => source.PlacementId != null).Select(source => source.PlacementId!.Value).ToList();
        var placements = await AccountsOfAsync(ids, cancellationToken);
        var stored = placements.ToDictionary(placement => placement.Id);
        var targets = new List<int>();

        // Envelope ids are fetched for every distinct message, including those that later turn out
        // to need no write.
        targets.AddRange(sources.Select(source => source.MessageId).Distinct());

        var envelopeMessageIds = await EnvelopeMessageIdsAsync(targets, cancellationToken);
        var rows = await m_queue.SnapshotAsync(cancellationToken);
        // Holds every subject in the queue, whatever its state.
        var rowed = rows.Select(row => row.Subject).ToHashSet(StringComparer.Ordinal);
        // The pattern binds tighter than ||, so a row qualifies if it is Waiting or Held, or if
        // it carries a MoveUndoWrite in any state. The first row of each subject supplies the
        // account.
        var onItsWay = rows
            .Where(row => row.State is PendingWriteState.Waiting or PendingWriteState.Held
                          || row.Payload is MoveUndoWrite)
            .GroupBy(row => row.Subject, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().AccountId, StringComparer.Ordinal);

        // Moves still waiting to go out that cross into another account, by subject.
        var acrossOnItsWay = await AcrossAccountsAsync(
            rows.Where(row => row.State is PendingWriteState.Waiting or PendingWriteState.Held), cancellationToken);

        var queued = new List<MovedFrom>();
        var alreadyBack = 0;

        // Sources that need no write of their own: nothing is left to move back, or the move landed.
        var landed = new List<MovedFrom>();

        foreach (var source in sources)
        {
            // A source without a placement has nothing left to move back.
            if (source.PlacementId is not { } placementId)
            {
                landed.Add(source);
                continue;
            }

            var subject = PendingWriteSubject.Placement(placementId);
            int? shownIn = null;

            // The account comes from the stored placement, or else from a write still on its way for it.
            // A subject the queue holds in neither way is skipped; one it doesn't hold at all counts as landed.
            int accountId;

            // A stored row supplies both the account and the folder, which the overlay may
            // override below.
            if (stored.TryGetValue(placementId, out var row))
            {
                accountId = row.AccountId;
                shownIn = row.FolderId;
            }
            else if (onItsWay.TryGetValue(subject, out var awaitedAccount))
            {
                accountId = awaitedAccount;
            }
            else if (rowed.Contains(subject))
            {
                // Skipped sources are counted in none of the three results.
                continue;
            }
            else
            {
                landed.Add(source);
                continue;
            }

            // A queued move out of the placement decides where it is shown.
            if (leaving.TryGetValue(placementId, out var shownAt))
            {
                shownIn = shownAt;
            }

            if (shownIn == null)
            {
                continue;
            }

            // Such a source is only counted; no write is queued for it.
            if (shownIn.Value == source.FromFolderId)
            {
                // Nothing to bring back: the message is already in the folder it came from.
                alreadyBack++;

                continue;
            }

            // A move across accounts still waiting to leave that folder is undone; otherwise the message
            // is moved back.
            IPendingWritePayload back;

            // The undo form is used only when a pending cross-account move on this subject leaves
            // from the source's own folder. For example, a source from folder 3 with a pending
            // move from 3 into folder 12, which belongs to another account, gives
            // MoveUndoWrite(message, 3, 12).
            if (!acrossOnItsWay.TryGetValue(subject, out var across)
                || across.SourceFolderId != source.FromFolderId)
            {
                // A plain move back never targets the bin. If the message has no stored envelope
                // id, null is passed.
                back = new MoveWrite(shownIn.Value, source.FromFolderId, false,
                   envelopeMessageIds.GetValueOrDefault(source.MessageId));
            }
            else
            {
                back = new MoveUndoWrite(source.MessageId, source.FromFolderId, across.DestinationFolderId);
            }

            // takesBack asks the queue to add the write only while the move is still queued. A MoveLanded
            // result means the source is counted as landed; any other result is counted as queued.
            if (await m_queue.EnqueueAsync(accountId, subject, back, takesBack: true, cancellationToken: cancellationToken)
                is PendingWriteEnqueueOutcome.MoveLanded)
            {
                landed.Add(source);
            }
            else
            {
                // The folder the message was shown in becomes FromFolderId, so undoing this undo
                // moves the message back there.
                queued.Add(
                    new MovedFrom(source.MessageId, shownIn.Value, accountId, PlacementId: placementId));
            }
        }

        return new MailMoveBackOutcome(queued, alreadyBack, landed);
    }

    /// <summary>
    /// The moves among <paramref name="rows" /> whose destination folder is in another account than the
    /// row's, keyed by subject. Of several moves on one subject, the latest queued wins.
    /// </summary>
    private async Task<Dictionary<string, MoveWrite>> AcrossAccountsAsync(
        IEnumerable<PendingWriteRow> rows, CancellationToken cancellationToken)
    {
        // Sorting by row id means that, in the loop below, a later row on the same subject
        // overwrites an earlier one.
        var moves = rows
            .OrderBy(row => row.Id)
            .Select(row => (row.Subject, row.AccountId, Move: row.Payload as MoveWrite))
            .Where(row => row.Move != null)
            .Select(row => (row.Subject, row.AccountId, Move: row.Move!))
            .ToList();

        // Each destination's account is one query for the whole set, not a query per piece.
        var destinations = moves.Select(move => move.Move.DestinationFolderId).Distinct().ToList();

        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Destination folders that are not stored get no entry, so moves into them are never
        // treated as crossing accounts.
        var inAccount = await db.MailFolders
            .Where(folder => destinations.Contains(folder.Id))
            .ToDictionaryAsync(folder => folder.Id, folder => folder.AccountId, cancellationToken);

        var across = new Dictionary<string, MoveWrite>(StringComparer.Ordinal);

        foreach (var (subject, accountId, move) in moves)
        {
            // Compares the destination folder's account with the queued row's account; only moves
            // where they differ are kept.
            if (inAccount.TryGetValue(move.DestinationFolderId, out var destinationAccount)
                && destinationAccount != accountId)
            {
                across[subject] = move;
            }
        }

        return across;
    }

    /// <summary>
    /// Each message's envelope message id, keyed by the message's id in the store.
    /// </summary>
    private async Task<Dictionary<int, string>> EnvelopeMessageIdsAsync(
        IReadOnlyList<int> messageIds, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        // Messages that are not stored are left out of the dictionary, so callers must handle
        // missing keys.
        return await db.MailMessages
            .Where(message => messageIds.Contains(message.Id))
            .ToDictionaryAsync(message => message.Id, message => message.EnvelopeMessageId, cancellationToken);
    }
}
