/*
 * Turns the loaded placements of picked copies into a move plan without any database access. Plan
 * splits placements by their message's account, finds each account's destination, drops copies
 * already there and groups the rest by source folder. Each account ends up in exactly one list:
 * same-account moves, cross-account moves, unmatched, or nothing to move. The folders passed in
 * must already hold every candidate destination.
 */
using dorlerex.Core;

using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Works out where a set of copies should land in a single account — which folder each one goes to, and which of
/// them have to travel — without touching the database. A copy sits in the folder it was matched to, so the plan
/// is made on those placements.
///
/// Copies that already sit in the destination stay where they are; the others are grouped by the folder they
/// travel from.
/// </summary>
public static class MailMovePlanner
{
    /// <summary>
    /// Plans a move of <paramref name="placements"/> to <paramref name="target"/>. <paramref name="folders"/> must
    /// cover the messages' accounts and, where the target is a named folder, that folder's account.
    /// </summary>
    public static MailMovePlan Plan(
        IReadOnlyList<MailFolderMessageEntity> placements,
        MailFolderTarget target,
        IReadOnlyList<MailFolderEntity> folders)
    {
        ArgumentNullException.ThrowIfNull(placements);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(folders);

        // An empty pick returns the shared empty plan before any grouping, so no account shows up
        // in either report list.
        if (placements.Count == 0)
        {
            return MailMovePlan.Nothing;
        }

        var byFolder = new List<MailMoveAccountPlan>();
        var hooked = new List<MailMoveAccountPlan>();
        var unmatched = new List<int>();
        var unplaced = new List<int>();

        // The account comes from the copy's message, so every placement needs Message loaded, and
        // copies of one message in several folders fall into the same group.
        foreach (var account in placements.GroupBy(placement => placement.Message.AccountId))
        {
            var destination = DestinationFor(target, account.Key, folders);
            if (destination is null)
            {
                unmatched.Add(account.Key);
                continue;
            }

            var groups = GroupsFor(account, destination);
            // Every copy already sits in the destination, such as trashing copies that are all in
            // the trash folder, so the account is reported as having nothing to move.
            if (groups.Count == 0)
            {
                unplaced.Add(account.Key);
                continue;
            }

            var plan = new MailMoveAccountPlan(account.Key, destination, TakesEveryFolder(target, account.Key, folders), groups);

            // A role is always resolved within the copy's own account, so only a named folder of
            // another account reaches the hooked list.
            if (destination.AccountId == account.Key)
            {
                byFolder.Add(plan);
            }
            else
            {
                hooked.Add(plan);
            }
        }

        return new MailMovePlan(byFolder, hooked, unmatched, unplaced);
    }

    /// <summary>
    /// Whether a copy still sitting in some other folder of this account is caught up in the move, rather than left
    /// where it is. Only a move to the trash role works this way, and only on an account that has an all-mail
    /// folder. Every other destination leaves the other copies alone.
    /// </summary>
    public static bool TakesEveryFolder(MailFolderTarget target, int accountId, IReadOnlyList<MailFolderEntity> folders)
    {
        // Both conditions are checked per account, so in a trash move over two accounts only the
        // one with an all-mail folder gets true.
        return target is MailFolderTarget.Role { Value: MailFolderRole.Trash }
            && folders.Any(folder => folder.AccountId == accountId && folder.IsAllMail);
    }

    /// <summary>
    /// The folder this account's messages should end up in, or null when it has none — a named folder that
    /// is not among the known folders, or a role that doesn't exist here.
    /// </summary>
    private static MailFolderEntity? DestinationFor(
        MailFolderTarget target,
        int accountId,
        IReadOnlyList<MailFolderEntity> folders)
    {
        // A named folder is matched by id alone, in any account, while a role is searched only
        // among this account's folders; the plain folder role never yields a destination, leaving
        // every account unmatched.
        return target switch
        {
            MailFolderTarget.Folder folder => folders.FirstOrDefault(candidate => candidate.Id == folder.FolderId),

            MailFolderTarget.Role { Value: MailFolderRole.Folder } => null,
            MailFolderTarget.Role role => folders.FirstOrDefault(folder =>
                folder.AccountId == accountId && MailFolderRoles.RoleOf(folder) == role.Value),

            _ => null,
        };
    }

    /// <summary>
    /// What should happen to the placements that are not already at the destination: a move from each folder they
    /// sit in. Empty when every copy is there already.
    /// </summary>
    private static IReadOnlyList<MailMoveGroup> GroupsFor(
        IEnumerable<MailFolderMessageEntity> placements,
        MailFolderEntity destination)
    {
        var groups = new List<MailMoveGroup>();
        // Example: moving two copies in folder 1 and one in folder 5 to the trash role, with 5 as
        // trash, drops the copy in 5 and leaves one group of two from folder 1. Grouping keys on
        // the loaded Folder object.
        groups.AddRange(
            placements
                .Where(placement => placement.FolderId != destination.Id)
                .GroupBy(placement => placement.Folder)
                .Select(group =>
                {
                    var source = group.Key;
                    var messages = new List<MailFolderMessageEntity>();
                    messages.AddRange(group);

                    return new MailMoveGroup(source, messages);
                }));

        return groups;
    }
}
