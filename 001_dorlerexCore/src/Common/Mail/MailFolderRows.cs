/*
 * Deletes folders and their message links with two set-based database deletes. Links go first, so
 * no link row points at a removed folder. Each statement applies at once, and an empty id list
 * deletes nothing.
 */
using dorlerex.Shared.Data;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Common.Mail;

public static class MailFolderRows
{
    public static async Task RemoveAsync(MailDbContext db, IReadOnlyCollection<int> folderIds,
        CancellationToken cancellationToken)
    {
        var folderIdSet = folderIds;
        await db.MailFolderMessages
            .Where(p => folderIdSet.Contains(p.FolderId))
            .ExecuteDeleteAsync(cancellationToken);
        await db.MailFolders
            .Where(f => folderIdSet.Contains(f.Id))
            .ExecuteDeleteAsync(cancellationToken);
    }
}
