/*
 * Keeps the per-account folder rows and their sync cursors in the store, opening a fresh context
 * from the factory for every call so that no tracked entity outlives a method and each
 * StoredFolder handed back is a snapshot. A sync run records each server folder by account and
 * server name, reads the UIDs it holds, and aligns UIDVALIDITY before using them. It then raises
 * the highest UID and stores the pass counts. After a server rename, SettleAsync folds any
 * duplicate rows into the moving folders and rewrites the stored paths inside one transaction.
 */
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>What the store remembers about the folders on the server: the folders themselves, their synchronisation
/// cursors, and the placements between them and the messages.
/// </summary>
/// <remarks>
/// A folder row keeps its id for as long as the folder keeps its identity, and the cursors against the server are the
/// folder's. <see cref="SettleAsync"/> moves a stored folder, and everything under it, to the place a rename gave it.
/// </remarks>
public sealed class MailFolderBookkeeping(
    IDbContextFactory<MailDbContext> dbFactory,
    MailFolderQuery folders,
    ILogger<MailFolderBookkeeping> logger)
{
    /// <summary>Notes that the folder counts have changed. See <see cref="MailFolderQuery"/>.</summary>
    public void NoteCountsChanged() => folders.NoteCountsChanged();

    // ----- folders -----

    /// <summary>Records that the server has a folder at this place in the stored tree, and hands back what is stored
    /// about it.</summary>
    /// <remarks>The parent is recorded as the server spelled it.</remarks>
    public async Task<StoredFolder> RecordAsync(int accountId, MailFolderRef reference,
        CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        string serverId = reference.Name;
        // A folder's identity within an account is its server name, so calling again for the same
        // name updates the same row instead of adding one.
        var folder = await db.MailFolders.FirstOrDefaultAsync(f => f.AccountId == accountId && f.ServerId == serverId,
            cancellationToken);
        // Taken before the row is added, so the notice below fires only for a row this call
        // inserted.
        bool appeared = folder == null;
        if (folder == null)
        {
            folder = new MailFolderEntity { AccountId = accountId, ServerId = serverId, LocalName = reference.LocalName };
            db.MailFolders.Add(folder);
        }

        folder.LocalName = reference.LocalName;
        // Overwritten on every call, so a folder the server now reports at top level loses its
        // stored parent.
        folder.ParentServerId = reference.ParentName;
        MailFolderResolver.ApplyRole(folder, reference.Role, reference.IsAllMail);
        await db.SaveChangesAsync(cancellationToken);
        // The notice comes after the save, so a failed save never announces a folder.
        if (appeared)
            folders.NoteFolderAppeared();
        // For a new row the id read here is the one the save generated.
        return StoredOf(folder);
    }

    /// <summary>The current state of a stored folder.</summary>
    public async Task<StoredFolder?> ReadAsync(int folderId, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // A missing id gives null rather than an exception.
        var folder = await db.MailFolders.AsNoTracking().FirstOrDefaultAsync(f => f.Id == folderId, cancellationToken);
        return folder == null ? null : StoredOf(folder);
    }

    /// <summary>The state of a stored folder together with the UIDs of the messages the store holds in it.</summary>
    public async Task<FolderState> HeldUidsAsync(StoredFolder stored, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var held = await db.MailFolderMessages.Where(p => p.FolderId == stored.Id).Select(p => p.ImapUid).ToListAsync(cancellationToken);
        // The lowest UID is 0 when nothing is held; held UIDs 7, 12 and 40 give a lowest of 7 and
        // a set of three. The cursors come from the passed snapshot, not from a fresh read.
        return new FolderState(stored.Id, stored.UidValidity, stored.HighestUid,
            held.Count == 0 ? 0 : held.Min(), stored.HighestModSeq, held.ToHashSet());
    }

    /// <summary>Checks the server's UIDVALIDITY against the one stored with the folder, and on a mismatch lets go what
    /// the folder holds.</summary>
    /// <remarks>
    /// Must run before the cached messages of the folder are read for anything else.
    /// </remarks>
    /// <returns>The held UIDs of <paramref name="state"/>, or none when the folder's cached messages were dropped.</returns>
    public async Task<HashSet<long>> AlignUidValidityAsync(FolderState state, long serverUidValidity,
        CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // ExecuteDeleteAsync runs at once, outside change tracking, so the transaction is what
        // makes the deletion and the cursor reset commit or roll back together.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        var folder = await db.MailFolders.FirstAsync(f => f.Id == state.Id, cancellationToken);
        bool wiped = false;
        // A stored 0 means no value was recorded yet, so the first alignment only records the
        // server's. Stored 5 against server 9 deletes the placements and zeroes both cursors;
        // stored 9 against 9 drops nothing.
        if (folder.UidValidity != 0 && folder.UidValidity != serverUidValidity)
        {
            logger.LogWarning("Folder {Folder} changed UIDVALIDITY from {Expected} to {Actual}; dropping its cached messages",
                folder.ServerId, folder.UidValidity, serverUidValidity);

            await db.MailFolderMessages.Where(p => p.FolderId == folder.Id).ExecuteDeleteAsync(cancellationToken);
            folder.HighestUid = 0;
            folder.HighestModSeq = 0;
            wiped = true;
        }
        // Written even when unchanged, which is how the first alignment records its value.
        folder.UidValidity = serverUidValidity;
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // After a wipe the caller gets an empty set, so every message on the server counts as new.
        return wiped ? [] : state.Uids;
    }

    /// <summary>Raises a folder's stored highest UID to the given one, if that is higher.</summary>
    /// <remarks>
    /// The cursor only ever moves up.
    /// </remarks>
    public async Task RaiseHighestUidAsync(int folderId, long highest,
        CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // FirstAsync throws when the folder row no longer exists.
        var folder = await db.MailFolders.FirstAsync(f => f.Id == folderId, cancellationToken);
        // With 50 stored, 40 changes nothing and skips the save; 60 becomes the new value.
        if (folder.HighestUid < highest)
        {
            folder.HighestUid = highest;
            await db.SaveChangesAsync(cancellationToken);
        }
    }

    // ----- pass bookkeeping -----

    /// <summary>Stores what a whole-folder pass has established about a folder.</summary>
    /// <remarks>
    /// <para>
    /// Count, unread and flagged are what the server says about the whole folder and stand until the next time one is
    /// taken.
    /// </para>
    /// <para>
    /// Where the server has no modification sequences the pass carries none, and the stored one stands.
    /// </para>
    /// </remarks>
    public async Task RecordPassAsync(int folderId, FolderPass pass, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var folder = await db.MailFolders.FirstAsync(f => f.Id == folderId, cancellationToken);
        folder.ServerCount = pass.Count;
        folder.ServerUnread = pass.Unread;
        folder.ServerFlagged = pass.Flagged;
        // Unlike the modification sequence, the next UID is replaced on every pass.
        folder.UidNext = pass.UidNext;
        if (pass.HighestModSeq is long modSeq) folder.HighestModSeq = modSeq;
        await db.SaveChangesAsync(cancellationToken);
    }

    // ----- renames -----

    /// <summary>Makes the store agree that a folder it holds is at another place, after the server was asked to rename.</summary>
    public async Task SettleAsync(int folderId, string serverId, string? parentServerId, string localName,
        CancellationToken cancellationToken = default)
    {
        // Rejected before any database work, since an empty name would match no row and could not
        // be a valid prefix.
        ArgumentException.ThrowIfNullOrEmpty(serverId);

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // The takeover below writes at once through bulk operations, while the path rewrite waits
        // for the save; the transaction ties both into one outcome.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        var folder = await db.MailFolders.FirstOrDefaultAsync(f => f.Id == folderId, cancellationToken);
        // The transaction is disposed without a commit, so nothing changes.
        if (folder == null)
        {
            logger.LogWarning("Settled folder {FolderId} at {New} on the server, but it is no longer stored",
                folderId, serverId);
            return;
        }

        // Loaded tracked, so the path rewrites below are saved by the single SaveChangesAsync
        // call.
        var others = await db.MailFolders.Where(f => f.AccountId == folder.AccountId && f.Id != folder.Id)
            .ToListAsync(cancellationToken);

        // Kept because both the takeover and the rewrite need the old name as the prefix to
        // replace.
        string oldServerId = folder.ServerId;
        // A null separator, with no account row or none recorded, makes IsInside false everywhere,
        // so only the folder itself moves and no descendant path is rewritten.
        char? separator = await db.MailAccounts.Where(a => a.Id == folder.AccountId)
            .Select(a => a.FolderSeparator).FirstOrDefaultAsync(cancellationToken);
        // Takeover works out destinations from the old paths, so it must run before they are
        // changed. Rows it removed are left out of the rewrite.
        var occupants = await TakeOverAsync(db, folder, others, oldServerId, serverId, separator, cancellationToken);
        folder.ServerId = serverId;
        folder.ParentServerId = parentServerId;
        folder.LocalName = localName;
        Reparent(others.Where(other => !occupants.Contains(other.Id)).ToList(), oldServerId, serverId, separator);

        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        logger.LogInformation("Settled folder {FolderId} of account {AccountId} from {Old} at {New}, {TakenOver} row(s) taken over",
            folder.Id, folder.AccountId, oldServerId, serverId, occupants.Count);
    }

    /// <summary>Takes over folder rows created at the other end of a rename already, and reports which ones.</summary>
    /// <remarks>
    /// The placements of such a row that the moving folder does not already hold, by UID or by message, move into the
    /// moving folder; the row itself is then removed.
    /// </remarks>
    private async Task<HashSet<int>> TakeOverAsync(MailDbContext db, MailFolderEntity folder,
        List<MailFolderEntity> others, string oldServerId, string newServerId, char? separator,
        CancellationToken cancellationToken)
    {
        // The folder at its new name plus every descendant with its prefix swapped; renaming
        // "Work" to "Archive/Work" with separator '/' maps "Work/Ideas" to "Archive/Work/Ideas".
        var moving = new[] { (folder.Id, newServerId) }
            .Concat(others.Where(other => IsInside(other.ServerId, oldServerId, separator))
                .Select(other => (other.Id, newServerId + other.ServerId[oldServerId.Length..])))
            .ToList();
        var movingIds = moving.Select(m => m.Item1).ToHashSet();
        // Keyed ordinally by current server name, which assumes names are unique within the
        // account, since ToDictionary throws on a repeated key.
        var occupants = others.Where(other => !movingIds.Contains(other.Id))
            .ToDictionary(other => other.ServerId, other => other.Id, StringComparer.Ordinal);

        var taken = new HashSet<int>();
        foreach ((int folderId, string path) in moving)
        {
            // Only destinations already held by a row that is not itself moving need merging.
            if (!occupants.TryGetValue(path, out int occupant)) continue;

            var held = await db.MailFolderMessages.Where(p => p.FolderId == folderId)
                .Select(p => new { p.ImapUid, p.MessageId }).ToListAsync(cancellationToken);
            var heldUids = held.Select(p => p.ImapUid).ToHashSet();
            var heldMessages = held.Select(p => p.MessageId).ToHashSet();

            var all = await db.MailFolderMessages.Where(p => p.FolderId == occupant)
                .Select(p => new { p.Id, p.ImapUid, p.MessageId }).ToListAsync(cancellationToken);
            // A placement moves only if neither its UID nor its message is already held. If the
            // moving folder holds UIDs {1,2} with messages {A,B}, and the occupant holds (2,C),
            // (3,B) and (4,D), only (4,D) moves.
            var lacking = all.Where(p => !heldUids.Contains(p.ImapUid) && !heldMessages.Contains(p.MessageId))
                .Select(p => p.Id).ToList();
            // Bulk update that runs at once inside the transaction, bypassing tracked entities.
            await db.MailFolderMessages.Where(p => lacking.Contains(p.Id))
                .ExecuteUpdateAsync(set => set.SetProperty(p => p.FolderId, folderId), cancellationToken);

            // Taken ids are returned so SettleAsync leaves these rows out of its rewrite.
            await MailFolderRows.RemoveAsync(db, [occupant], cancellationToken);
            taken.Add(occupant);

            logger.LogInformation("Took over folder row {OccupantId} at {Path} into folder {FolderId}, {Moved} placement(s) kept",
                occupant, path, folderId, lacking.Count);
        }

        return taken;
    }

    // ----- namespaces -----

    /// <summary>Rewrites the stored paths of a place and everything under it from one name prefix to another.</summary>
    private static void Reparent(List<MailFolderEntity> folders, string oldServerId, string newServerId, char? separator)
    {
        foreach (var other in folders)
        {
            // An exact match of the old name replaces the whole parent; a nested parent gets its
            // prefix swapped. The folder's own server name is checked separately, so a child such
            // as "Work/Ideas" gets both its parent and its name rewritten.
            if (string.Equals(other.ParentServerId, oldServerId, StringComparison.Ordinal))
                other.ParentServerId = newServerId;
            else if (IsInside(other.ParentServerId, oldServerId, separator))
                other.ParentServerId = newServerId + other.ParentServerId![oldServerId.Length..];

            if (IsInside(other.ServerId, oldServerId, separator))
                other.ServerId = newServerId + other.ServerId[oldServerId.Length..];
        }
    }

    /// <summary>
    /// The separator must follow the prefix directly, so "Workshop" is not inside "Work", and a
    /// path is never inside itself because it must be longer than the prefix. Without a separator
    /// nothing is inside anything.
    /// </summary>
    private static bool IsInside(string? path, string prefix, char? separator)
        => separator != null && path != null && path.Length > prefix.Length &&
           path.StartsWith(prefix, StringComparison.Ordinal) && path[prefix.Length] == separator.Value;

    /// <summary>Records the folder separator and root the server reports for an account.</summary>
    public async Task RecordNamespaceAsync(int accountId, MailFolderNamespace space, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var account = await db.MailAccounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken);
        // An unknown account is ignored without a warning.
        if (account == null) return;
        account.FolderSeparator = space.Separator;
        account.FolderRoot = space.Root;
        await db.SaveChangesAsync(cancellationToken);
    }

    // ----- mapping -----

    private static StoredFolder StoredOf(MailFolderEntity folder) => new(folder.Id, folder.ServerId, folder.UidValidity,
        folder.HighestUid, folder.HighestModSeq, FolderMarks.Of(folder));
}
