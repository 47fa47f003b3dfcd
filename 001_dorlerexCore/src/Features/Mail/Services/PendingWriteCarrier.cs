/*
 * Carries out one queued pending write by reading the row's subject. Folder and draft subjects go
 * to their own carriers, and placement subjects are dispatched on payload type to flag, move,
 * move-undo or permanent-delete handling. Every path returns a WriteOutcome: Landed names where
 * the change now stands and how many messages were put back, while Refused carries a Lasting or
 * Passing refusal. Moves keep any uploaded copies in the undo record so a later undo can fall back
 * to them. Move and undo both wait for idle read-backs before querying where the message now
 * stands, and failures carried inside outcomes are rethrown with their original stack.
 */
using System.Runtime.ExceptionServices;
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

public sealed class PendingWriteCarrier
{
    /// <summary>
    /// Only these three flags are ever written, so any other bits in a flag write's Set or Cleared
    /// are passed over.
    /// </summary>
    private static readonly MailMessageFlags[] WrittenFlags =
    [
        MailMessageFlags.Seen,
        MailMessageFlags.Flagged,
        MailMessageFlags.Important,
    ];

    private readonly MailFlagService m_flags;
    private readonly MailMoveService m_moves;
    private readonly TakenBackMoves m_undoRecord;
    private readonly PendingReadBacks m_readBacks;
    private readonly LandedMovePutBack m_putBack;
    private readonly LandedMoveLookup m_landedMoves;
    private readonly FolderWriteCarrier m_folders;
    private readonly DraftWriteCarrier m_drafts;
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;

    public PendingWriteCarrier(
        MailFlagService flags,
        MailMoveService moves,
        TakenBackMoves undoRecord,
        PendingReadBacks readBacks,
        LandedMovePutBack putBack,
        LandedMoveLookup landedMoves,
        FolderWriteCarrier folders,
        DraftWriteCarrier drafts,
        IDbContextFactory<MailDbContext> dbFactory)
    {
        m_flags = flags;
        m_moves = moves;
        m_undoRecord = undoRecord;
        m_readBacks = readBacks;
        m_putBack = putBack;
        m_landedMoves = landedMoves;
        m_folders = folders;
        m_drafts = drafts;
        m_dbFactory = dbFactory;
    }

    /// <summary>
    /// Lets callers ask whether a kind belongs to this carrier; folder and draft kinds are handed
    /// on by subject in CarryOutAsync, not by kind.
    /// </summary>
    public static bool Carries(PendingWriteKind kind)
    {
        return kind is PendingWriteKind.Flag
            or PendingWriteKind.Move
            or PendingWriteKind.MoveUndo
            or PendingWriteKind.DeleteForever
            or PendingWriteKind.FolderCreate
            or PendingWriteKind.FolderRename
            or PendingWriteKind.FolderMove
            or PendingWriteKind.FolderDelete
            or PendingWriteKind.DraftSave
            or PendingWriteKind.DraftDelete
            or PendingWriteKind.Send;
    }

    public async Task<WriteOutcome> CarryOutAsync(
        PendingWriteRow row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Subjects are tried as folder, then draft, then placement; a subject that reads as none
        // of them is refused as Lasting before anything is sent.
        if (PendingWriteSubject.TryReadFolder(row.Subject, out int folderId))
        {
            return await m_folders.CarryOutAsync(row, folderId, cancellationToken);
        }

        if (PendingWriteSubject.TryReadDraft(row.Subject, out Guid draftId))
        {
            return await m_drafts.CarryOutAsync(row, draftId, cancellationToken);
        }

        if (!PendingWriteSubject.TryReadPlacement(row.Subject, out int placementId))
        {
            return new WriteOutcome.Refused(new WriteRefusal(
                WriteFailureKind.Lasting, row.Subject + " names no placement"));
        }

        // Placement subjects are dispatched on payload type; a payload of any other type throws
        // ArgumentException rather than returning a refusal.
        return row.Payload switch
        {
            FlagWrite flag => await FlagAsync(row, placementId, flag, cancellationToken),
            MoveWrite move => await MoveAsync(row, placementId, move, cancellationToken),
            MoveUndoWrite undo => await UndoMoveAsync(row, placementId, undo, cancellationToken),
            DeleteForeverWrite => await DeleteForeverAsync(placementId, cancellationToken),
            _ => throw new ArgumentException(
                $"Row {row.Id} is a {row.Payload.Kind}, which is not carried out yet.", nameof(row)),
        };
    }

    private async Task<WriteOutcome> FlagAsync(
        PendingWriteRow row,
        int placementId,
        FlagWrite write,
        CancellationToken cancellationToken)
    {
        // A flag write on a placement that no longer exists in the database is refused as Lasting
        // instead of being sent.
        if (!await StandsAsync(placementId, cancellationToken))
        {
            return Gone(placementId);
        }

        // Sets run before clears, one call per flag, so a flag named in both Set and Cleared gets
        // the clearing call last.
        foreach (MailMessageFlags flag in WrittenFlags.Where(flag => write.Set.HasFlag(flag)))
        {
            await m_flags.SetAsync([placementId], flag, true, cancellationToken);
        }

        foreach (MailMessageFlags flag in WrittenFlags.Where(flag => write.Cleared.HasFlag(flag)))
        {
            await m_flags.SetAsync([placementId], flag, false, cancellationToken);
        }

        // The row's own subject is returned unchanged, because a flag write leaves the placement
        // where it is.
        return new WriteOutcome.Landed(
            new LandedSubject(row.AccountId, row.Subject), InBothAccounts: 0);
    }

    private async Task<WriteOutcome> MoveAsync(
        PendingWriteRow row,
        int placementId,
        MoveWrite write,
        CancellationToken cancellationToken)
    {
        // A bin move targets the Trash role instead of DestinationFolderId.
        MailFolderTarget target = write.IntoBin
            ? new MailFolderTarget.Role(MailFolderRole.Trash)
            : new MailFolderTarget.Folder(write.DestinationFolderId);

        MailMoveOutcome outcome;
        try
        {
            // MailMessageMissingException is not a failure here: the move may already have
            // happened, so the catch asks the landed-move lookup instead.
            outcome = await m_moves.MoveAsync([placementId], target, cancellationToken);
        }
        catch (MailMessageMissingException)
        {
            // The placement is gone from the database: look up where the move already landed.
            return await LookedUpAsync(row, placementId, write, cancellationToken);
        }

        // Any moved message counts as landed; copies from sources that carry one are kept under
        // the old placement id, which is what UndoMoveAsync later looks up.
        if (outcome.Moved > 0)
        {
            foreach (MovedFrom source in outcome.Sources.Where(source => source.Copy is not null))
            {
                m_undoRecord.KeepCopy(placementId, source.Copy!.Value);
            }

            return new WriteOutcome.Landed(
                await StandsAfterMoveAsync(outcome.Sources, write, cancellationToken), InBothAccounts: 0);
        }

        // Shortfalls are checked in this order: AlreadyThere lands with the row's subject, Gone is
        // looked up, missing destinations or a split are Lasting, a carried failure is rethrown,
        // and anything else is Passing.
        if (outcome.Shortfall.HasFlag(MailMoveShortfallFlags.AlreadyThere))
        {
            return new WriteOutcome.Landed(new LandedSubject(row.AccountId, row.Subject), InBothAccounts: 0);
        }

        if (outcome.Shortfall.HasFlag(MailMoveShortfallFlags.Gone))
        {
            // The placement no longer stands in its old folder: look up where it landed instead.
            return await LookedUpAsync(row, placementId, write, cancellationToken);
        }

        // Refusals of this kind report both the shortfall flags and the InBothPlaces count.
        if ((outcome.Shortfall
                & (MailMoveShortfallFlags.NoDestination | MailMoveShortfallFlags.DestinationAccountGone))
            != 0
            || outcome.IsSplit)
        {
            return new WriteOutcome.Refused(new WriteRefusal(
                WriteFailureKind.Lasting,
                $"placement {placementId} not moved: {outcome.Shortfall},"
                    + $" {outcome.InBothPlaces} in both places"));
        }

        // ExceptionDispatchInfo.Throw rethrows the failure with its original stack trace, so the
        // caller sees the real exception rather than a refusal.
        if (outcome.Failure is Exception failure)
        {
            ExceptionDispatchInfo.Throw(failure);
        }

        return new WriteOutcome.Refused(new WriteRefusal(
            WriteFailureKind.Passing, $"placement {placementId} not moved: {outcome.Shortfall}"));
    }

    /// <summary>
    /// Asks the landed-move lookup where the move ended up; if there is no answer, the placement is
    /// refused as gone.
    /// </summary>
    private async Task<WriteOutcome> LookedUpAsync(
        PendingWriteRow row,
        int placementId,
        MoveWrite write,
        CancellationToken cancellationToken)
    {
        LandedSubject? landed = await m_landedMoves.FindAsync(row.AccountId, write, cancellationToken);
        return landed is null ? Gone(placementId) : new WriteOutcome.Landed(landed, InBothAccounts: 0);
    }

    private async Task<WriteOutcome> UndoMoveAsync(
        PendingWriteRow row,
        int placementId,
        MoveUndoWrite write,
        CancellationToken cancellationToken)
    {
        // The copy named by the write itself comes first; the recorded copy is the fallback.
        UploadedCopy? copy = null;

        // The named copy is read through its own short-lived context, which is disposed when this
        // block ends.
        if (write.CopyPlacementId is int copyPlacementId)
        {
            await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            copy = await UploadedCopies.OfPlacementAsync(db, copyPlacementId, cancellationToken);
        }

        // The recorded copy is used only when the write named no copy or that lookup returned
        // null.
        copy ??= m_undoRecord.CopyOf(placementId);

        MovedFrom entry = new(write.MessageId, write.FromFolderId, row.AccountId, copy, placementId);
        LandedPutBack back = await m_putBack.PutBackAsync([entry], cancellationToken);

        // If nothing was returned, a carried failure is rethrown; otherwise the undo is refused as
        // Lasting.
        if (back.Returned == 0)
        {
            if (back.Failure is Exception failure)
            {
                ExceptionDispatchInfo.Throw(failure);
            }

            return new WriteOutcome.Refused(new WriteRefusal(
                WriteFailureKind.Lasting,
                $"message {write.MessageId} not put back into folder {write.FromFolderId}"));
        }

        // Wait until the read-backs are idle before naming where the message stands again.
        await m_readBacks.WhenIdleAsync(cancellationToken);

        // The result may be null, in which case Landed names no subject.
        LandedSubject? stands = await StandsInAsync(write.MessageId, write.FromFolderId, cancellationToken);
        // Without a copy the count comes from back.Returned; with a copy it comes from
        // back.InBothAccounts.
        int putBack = copy is null ? back.Returned : back.InBothAccounts;
        return new WriteOutcome.Landed(stands, putBack);
    }

    private async Task<WriteOutcome> DeleteForeverAsync(int placementId, CancellationToken cancellationToken)
    {
        // Unlike FlagAsync, this does not first check that the placement exists, and it lands with
        // no subject.
        await m_moves.DeleteForeverAsync([placementId], cancellationToken);
        return new WriteOutcome.Landed(StandsAt: null, InBothAccounts: 0);
    }

    /// Where a moved message stands, from the first source of the movement.
    /// <see langword="null"/> if nothing moved.
    private async Task<LandedSubject?> StandsAfterMoveAsync(
        IReadOnlyList<MovedFrom> sources, MoveWrite write, CancellationToken cancellationToken)
    {
        // An empty source list returns null right away, without waiting for read-backs.
        if (sources.Count == 0)
        {
            return null;
        }

        // Waiting here means the queries below run only after pending read-backs have finished.
        await m_readBacks.WhenIdleAsync(cancellationToken);

        // Only the first source decides where the message is said to stand.
        MovedFrom source = sources[0];

        // Without an uploaded copy, the message is looked for by its id in DestinationFolderId.
        if (source.Copy is not UploadedCopy copy)
        {
            return await StandsInAsync(source.MessageId, write.DestinationFolderId, cancellationToken);
        }

        // With a copy, the copy's placements are found in the same context that StandingAsync then
        // queries.
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        List<int> placementIds = await UploadedCopies.PlacementsAsync(
            db, [copy], cancellationToken);

        return await StandingAsync(db, placementIds, cancellationToken);
    }

    /// Names where a message stands in a folder.
    private async Task<LandedSubject?> StandsInAsync(
        int messageId, int folderId, CancellationToken cancellationToken)
    {
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        // This collects every placement of the message in that folder; if there are none,
        // StandingAsync returns null.
        List<int> placementIds = await db.MailFolderMessages
            .Where(placement => placement.MessageId == messageId && placement.FolderId == folderId)
            .Select(placement => placement.Id)
            .ToListAsync(cancellationToken);

        return await StandingAsync(db, placementIds, cancellationToken);
    }

    /// Names the first placement among <paramref name="placementIds"/> that still stands,
    /// with the account of its message.
    private static async Task<LandedSubject?> StandingAsync(
        MailDbContext db, IReadOnlyList<int> placementIds, CancellationToken cancellationToken)
    {
        // Ordering by Id makes the pick deterministic: from ids [42, 17] that both exist, 17 is
        // chosen. An empty id list yields null.
        var stands = await db.MailFolderMessages
            .Where(placement => placementIds.Contains(placement.Id))
            .OrderBy(placement => placement.Id)
            .Select(placement => new
            {
                PlacementId = placement.Id,
                AccountId = placement.Message.AccountId,
            })
            .FirstOrDefaultAsync(cancellationToken);

        // The subject is built with PendingWriteSubject.Placement so it has the same form as queue
        // subjects.
        return stands is null
            ? null
            : new LandedSubject(stands.AccountId, PendingWriteSubject.Placement(stands.PlacementId));
    }

    private async Task<bool> StandsAsync(int placementId, CancellationToken cancellationToken)
    {
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        return await db.MailFolderMessages.AnyAsync(
            placement => placement.Id == placementId, cancellationToken);
    }

    private static WriteOutcome.Refused Gone(int placementId) => new(
        new WriteRefusal(WriteFailureKind.Lasting, $"placement {placementId} is gone"));
}
