/*
 * Finds uploaded copies in the store and the other way round: the copy a placement stands for (its
 * folder, UID and the folder's UIDVALIDITY), and the placements standing at given copies. A
 * placement stands at a copy only when folder, UID and UIDVALIDITY all match, so a copy from before
 * a UIDVALIDITY change finds nothing.
 */
using dorlerex.Shared.Data;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Between uploaded copies and the placements that stand for them.</summary>
public static class UploadedCopies
{
    /// <summary>The copy a placement stands for; null when the placement is not stored.</summary>
    public static async Task<UploadedCopy?> OfPlacementAsync(MailDbContext db, int placementId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        var placement = await db.MailFolderMessages.AsNoTracking()
            .Where(row => row.Id == placementId)
            .Select(row => new { row.FolderId, row.ImapUid, row.Folder.UidValidity })
            .FirstOrDefaultAsync(cancellationToken);

        return placement is null ? null : new UploadedCopy(placement.FolderId, placement.ImapUid, placement.UidValidity);
    }

    /// <summary>The ids of the placements standing at <paramref name="copies"/>.</summary>
    public static async Task<List<int>> PlacementsAsync(MailDbContext db, IReadOnlyList<UploadedCopy> copies, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(copies);

        var folderIds = copies.Select(copy => copy.FolderId).Distinct().ToList();
        var uids = copies.Select(copy => copy.Uid).Distinct().ToList();
        // The store narrows by folder and UID; the exact triple is matched here, since a folder of
        // one copy and a UID of another must not make a match.
        var candidates = await db.MailFolderMessages.AsNoTracking()
            .Where(row => folderIds.Contains(row.FolderId) && uids.Contains(row.ImapUid))
            .Select(row => new { row.Id, row.FolderId, row.ImapUid, row.Folder.UidValidity })
            .ToListAsync(cancellationToken);

        var wanted = copies.ToHashSet();
        return [.. candidates
            .Where(row => wanted.Contains(new UploadedCopy(row.FolderId, row.ImapUid, row.UidValidity)))
            .Select(row => row.Id)];
    }
}
