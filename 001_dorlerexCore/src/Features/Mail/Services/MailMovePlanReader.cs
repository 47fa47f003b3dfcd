/*
 * Loads, in two queries, what MailMovePlanner.Plan works on: the picked placements with their
 * folder and message, then every folder a destination could be found in. FoldersAsync takes
 * account ids from the placements the first call returned, so the calls run in that order.
 */
using Microsoft.EntityFrameworkCore;

using dorlerex.Core;

using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Reads what a move has to know before deciding anything: which copies the user picked, and the folders that
/// could take them.
/// </summary>
public static class MailMovePlanReader
{
    /// <summary>
    /// The placements named by <paramref name="placementIds"/>, each with its folder and copy so the plan can be
    /// drawn from one read.
    /// </summary>
    public static Task<List<MailFolderMessageEntity>> PlacementsAsync(
        MailDbContext db,
        IReadOnlyList<int> placementIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(placementIds);

        // Ids with no matching row are left out, and a repeated id yields its placement once,
        // since the list only filters.
        return db.MailFolderMessages
            .Include(placement => placement.Folder)
            .Include(placement => placement.Message)
            .Where(placement => placementIds.Contains(placement.Id))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The folders a move of <paramref name="placements"/> to <paramref name="target"/> might land in: the folders
    /// of the accounts the placements belong to, plus the named destination and <paramref name="alsoFolderIds"/>,
    /// which may belong to an account nothing is moving.
    /// </summary>
    public static Task<List<MailFolderEntity>> FoldersAsync(
        MailDbContext db,
        IEnumerable<MailFolderMessageEntity> placements,
        MailFolderTarget target,
        IEnumerable<int> alsoFolderIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(placements);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(alsoFolderIds);

        // Placements need Message loaded; taking all folders of each moving account lets a role
        // folder and an all-mail folder be found for it.
        var accountIds = placements.Select(p => p.Message.AccountId).Distinct().ToList();
        var named = alsoFolderIds.ToList();

        // A named target may sit in an account with nothing moving, so its id is added; otherwise
        // the planner would not find it and would report the account unmatched.
        if (target is MailFolderTarget.Folder folder)
        {
            named.Add(folder.FolderId);
        }

        return db.MailFolders
            .Where(f => accountIds.Contains(f.AccountId) || named.Contains(f.Id))
            .ToListAsync(cancellationToken);
    }
}
