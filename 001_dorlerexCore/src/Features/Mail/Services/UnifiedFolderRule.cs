/*
 * Builds the unified folders of the all-accounts view: one per role some account holds, in role
 * order, labelled with the role's name and badged with the sum of the badges its folders show.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>One role's folders of every account, shown as one folder.</summary>
/// <param name="Role">The role the folder lists.</param>
/// <param name="Label">The role's name.</param>
/// <param name="Badge">The number the sidebar shows.</param>
public sealed record UnifiedFolderEntry(MailFolderRole Role, string Label, int Badge);

/// <summary>Which unified folders the sidebar shows.</summary>
public static class UnifiedFolderRule
{
    /// <summary>
    /// One entry per role held by any of <paramref name="folders"/>; ordinary folders have no
    /// unified counterpart.
    /// </summary>
    public static IEnumerable<UnifiedFolderEntry> Of(IReadOnlyList<MailFolderInfo> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);

        return folders
            .Where(folder => folder.Role != MailFolderRole.Folder)
            .GroupBy(folder => folder.Role)
            .OrderBy(group => group.Key)
            .Select(group => new UnifiedFolderEntry(
                group.Key,
                MailFolderLabels.Label(group.Key),
                group.Sum(folder => folder.Badge)));
    }
}
