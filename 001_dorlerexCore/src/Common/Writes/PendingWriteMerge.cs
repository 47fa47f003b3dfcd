/*
 * Decides how a newly queued write combines with the one already waiting for the same message or
 * folder: replace the waiting write with a composed one, cancel both, or append alongside it. Fold
 * picks the rule by the pair of payload types, and any unmatched pair appends. Flag writes are
 * also filtered against the message's stored flags, so bits the stored state already matches drop
 * out.
 */
using dorlerex.Shared.Data;

namespace dorlerex.Core.Common.Writes;

/// <summary>How two queued writes for one message or folder combine while the earlier is unreplayed. Kept free of the clock and the database so the rules read on their own.</summary>
public static class PendingWriteMerge
{
    /// <summary>Folds a newly queued write into the one already waiting.</summary>
    public static PendingWriteMergeOutcome Fold(IPendingWritePayload waiting, IPendingWritePayload incoming, MailMessageFlags storedFlags) => (waiting, incoming) switch
    {
        (MoveWrite first, MoveWrite next) => Moves(first, next),
        (FlagWrite first, FlagWrite next) => Flags(first, next, storedFlags),

        // The move never replayed, so the message is deleted from the folder it still sits in on the server.
        (MoveWrite move, DeleteForeverWrite) => new PendingWriteMergeOutcome.Replace(new DeleteForeverWrite(move.SourceFolderId)),

        (FlagWrite, DeleteForeverWrite) => new PendingWriteMergeOutcome.Replace(incoming),
        (DraftSaveWrite, DraftSaveWrite or SendWrite) => new PendingWriteMergeOutcome.Replace(incoming),
        (SendWrite, SendWrite) => new PendingWriteMergeOutcome.Replace(incoming),

        (MoveWrite, MoveUndoWrite undo) => new PendingWriteMergeOutcome.Replace(undo),

        // A move back to where the undo put the message cancels the pair.
        (MoveUndoWrite undo, MoveWrite move) when move.DestinationFolderId == undo.MovedToFolderId => new PendingWriteMergeOutcome.Cancel(),

        // A create not yet replayed absorbs a later rename or move of the same folder; a later delete cancels it.
        (FolderCreateWrite create, FolderRenameWrite rename) => new PendingWriteMergeOutcome.Replace(create with { Name = rename.Name }),
        (FolderCreateWrite create, FolderMoveWrite move) => new PendingWriteMergeOutcome.Replace(create with { ParentFolderId = move.IntoFolderId }),
        (FolderCreateWrite, FolderDeleteWrite) => new PendingWriteMergeOutcome.Cancel(),
        (FolderRenameWrite first, FolderRenameWrite next) => Renames(first, next),
        (FolderMoveWrite first, FolderMoveWrite next) => FolderMoves(first, next),
        (FolderRenameWrite or FolderMoveWrite, FolderDeleteWrite) => new PendingWriteMergeOutcome.Replace(incoming),

        _ => new PendingWriteMergeOutcome.Append(),
    };

    /// <summary>Pre-filters an incoming flag mutation against the store: a set of a bit the stored message already carries, or a clear of a bit it lacks, changes nothing and is dropped.</summary>
    public static PendingWriteMergeOutcome AgainstStore(FlagWrite incoming, MailMessageFlags storedFlags) =>
        Flags(new FlagWrite(MailMessageFlags.None, MailMessageFlags.None), incoming, storedFlags);

    // Composes as "first, then next"; moving back to the source cancels both.
    private static PendingWriteMergeOutcome Moves(MoveWrite first, MoveWrite next)
    {
        // Example: a move from 3 to 5 followed by one from 5 to 3 cancels, while 3 to 5 followed
        // by 5 to 8 becomes a single move from 3 to 8.
        if (next.DestinationFolderId == first.SourceFolderId) return new PendingWriteMergeOutcome.Cancel();
        // Keeps the first write's source folder and envelope id, since the message still sits
        // there on the server, and takes the later write's destination and IntoBin.
        return new PendingWriteMergeOutcome.Replace(new MoveWrite(first.SourceFolderId, next.DestinationFolderId, next.IntoBin, first.EnvelopeMessageId));
    }

    // Renaming back to the name the folder had before cancels both.
    private static PendingWriteMergeOutcome Renames(FolderRenameWrite first, FolderRenameWrite next)
    {
        // The comparison is ordinal, so a rename back that differs only in case still queues as a
        // rename.
        if (string.Equals(next.Name, first.FromName, StringComparison.Ordinal))
            return new PendingWriteMergeOutcome.Cancel();

        // Keeps the first write's FromName, so a third rename back to the original name still
        // cancels.
        return new PendingWriteMergeOutcome.Replace(first with { Name = next.Name });
    }

    // As with the renames: moving back to the former parent cancels both.
    private static PendingWriteMergeOutcome FolderMoves(FolderMoveWrite first, FolderMoveWrite next)
    {
        // The check is against the parent before the first move, not against the first move's
        // target.
        if (next.IntoFolderId == first.FromParentFolderId)
            return new PendingWriteMergeOutcome.Cancel();

        // Keeps FromParentFolderId for the same reason as the renames, so a later move back to it
        // still cancels.
        return new PendingWriteMergeOutcome.Replace(first with { IntoFolderId = next.IntoFolderId });
    }

    /// <summary>
    /// For each bit the later write wins: a set in next undoes a clear in first, and a clear in
    /// next undoes a set in first.
    /// </summary>
    private static PendingWriteMergeOutcome Flags(FlagWrite first, FlagWrite next, MailMessageFlags storedFlags)
    {
        // Example: first sets Seen and next clears Seen, so set becomes None and cleared becomes
        // Seen.
        var set = (first.Set & ~next.Cleared) | next.Set;
        var cleared = (first.Cleared & ~next.Set) | next.Cleared;

        // What the stored message already carries needs no set, and a clear of a bit it lacks needs none either.
        set &= ~storedFlags;
        // Continuing the example: if the stored message lacks Seen, cleared also drops to None and
        // the pair cancels.
        cleared &= storedFlags;

        // When nothing is left to change, the result is Cancel rather than an empty FlagWrite.
        if (set == MailMessageFlags.None && cleared == MailMessageFlags.None)
            return new PendingWriteMergeOutcome.Cancel();
        return new PendingWriteMergeOutcome.Replace(new FlagWrite(set, cleared));
    }
}
