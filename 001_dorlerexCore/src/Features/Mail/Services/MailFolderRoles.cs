/*
 * Turns folder roles into database queries over the stored boolean flags, and reads a role back
 * from those flags. Folders builds the query for a list scope, using Predicate for role scopes.
 * RoleOf goes the other way, for a single row.
 */
using System.Linq.Expressions;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>The store-side half of <see cref="MailListScope.Role"/>. The flags are <i>bool</i>
/// columns precisely so this filter stays expressible: a scope over a role retargets onto
/// whatever folder currently holds it.</summary>
public static class MailFolderRoles
{
    /// <summary>The folders a list scope names — exactly one for <see cref="MailListScope.Folder"/>,
    /// otherwise every folder holding the scope's role, narrowed to the scope's account when it has one.</summary>
    public static IQueryable<MailFolderEntity> Folders(MailDbContext db, MailListScope scope)
    {
        if (scope is MailListScope.Folder one)
        {
            // A folder scope matches by id alone, and any account on the scope is not applied.
            return db.MailFolders.Where(folder => folder.Id == one.FolderId);
        }

        var folders = db.MailFolders.Where(Predicate(scope.Role));

        // When the scope has no account, the role filter spans every account, so each account's
        // holder of the role is included.
        return scope.AccountId is { } accountId
            ? folders.Where(folder => folder.AccountId == accountId)
            : folders;
    }

    /// <summary>The role a folder's flags currently mean, precedence-shaped like
    /// <see cref="MailFolderResolver.Resolve"/>. <see cref="MailFolderRole.Folder"/> for a plain folder or none.</summary>
    public static MailFolderRole RoleOf(MailFolderEntity? folder) => folder switch
    {
        null => MailFolderRole.Folder,
        { IsInbox: true } => MailFolderRole.Inbox,
        { IsSent: true } => MailFolderRole.Sent,
        { IsDrafts: true } => MailFolderRole.Drafts,
        { IsArchive: true } => MailFolderRole.Archive,
        { IsJunk: true } => MailFolderRole.Junk,
        { IsTrash: true } => MailFolderRole.Trash,
        _ => MailFolderRole.Folder,
    };

    /// <summary>
    /// The Folder role, and any value not listed, becomes a predicate that is always false, so a
    /// role scope of Folder matches no rows.
    /// </summary>
    public static Expression<Func<MailFolderEntity, bool>> Predicate(MailFolderRole role) => role switch
    {
        MailFolderRole.Inbox => folder => folder.IsInbox,
        MailFolderRole.Sent => folder => folder.IsSent,
        MailFolderRole.Drafts => folder => folder.IsDrafts,
        MailFolderRole.Archive => folder => folder.IsArchive,
        MailFolderRole.Junk => folder => folder.IsJunk,
        MailFolderRole.Trash => folder => folder.IsTrash,
        _ => folder => false,
    };
}
