using System.Globalization;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>how folders are added up, so the move dialogue says where a folder really is and where it is put.</summary>
/// <remarks>
///     A folder is named by its own name, and where it comes from is only said where the name would otherwise be
///     ambiguous: the account where the same name stands in more than one account, and the folders it lies inside of.
///     <para>The standing areas come first, under their own words, whatever an account calls the folder behind them.</para>
/// </remarks>
public static class AddressableFolders
{
    /// <summary>the six standing areas, then every folder of the accounts' own, by account and name.</summary>
    /// <remarks>
    ///     A standing area always has a name and can give a message a place even with no folders.
    /// </remarks>
    public static IReadOnlyList<AddressableFolder> From(IReadOnlyList<MailFolderInfo> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);

        // A standing area is not a line of the folder list: a drag still has to name it by its own words,
        // whatever an account calls the folder that acts as it.
        var own = folders.Where(folder => folder.Role == MailFolderRole.Folder).ToList();

        // The name of an account only says something where the folder's name would otherwise be ambiguous,
        // which is where the same name stands in more than one account.
        var acrossAccounts = own
            .GroupBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
            .Where(group => group.Select(folder => folder.AccountId).Distinct().Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        var all = Roles.Select(role => new AddressableFolder(
            new MailFolderTarget.Role(role).Written, MailFolderLabels.Label(role), null)).ToList<AddressableFolder>();

        all.AddRange(own
            .OrderBy(folder => folder.AccountName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(folder => new AddressableFolder(
                new MailFolderTarget.Folder(folder.FolderId).Written, folder.Name,
                DetailFor(folder, folders, acrossAccounts))));

        return all;
    }

    /// <summary>the folders that sit somewhere in what the user has typed, best match first.</summary>
    /// <remarks>
    ///     A name that begins with what was typed comes before one that holds it, and that before a place that holds it.
    ///     The list keeps its order where the match is no better.
    /// </remarks>
    public static IReadOnlyList<AddressableFolder> Matching(IReadOnlyList<AddressableFolder> all, string typed)
    {
        ArgumentNullException.ThrowIfNull(all);

        if (string.IsNullOrEmpty(typed))
        {
            return all;
        }

        IReadOnlyList<AddressableFolder> ranked =
        [
            .. all
                .Select((folder, position) => (folder, position, band: BandOf(folder, typed)))
                .Where(found => found.band < NoMatch)
                .OrderBy(found => found.band)
                .ThenBy(found => found.position)
                .Select(found => found.folder),
        ];

        return ranked;
    }

    private const int NoMatch = 3;

    /// <summary>0 for a name that begins with the word, 1 for one that holds it, 2 for a place that holds it, 3 for
    /// nothing.</summary>
    private static int BandOf(AddressableFolder folder, string typed)
    {
        var label = IndexOf(folder.Label, typed);

        if (label == 0)
        {
            return 0;
        }

        if (label > 0)
        {
            return 1;
        }

        var detail = folder.Detail;

        return detail is null || IndexOf(detail, typed) < 0 ? NoMatch : 2;
    }

    // IgnoreCase ignores whether letters are capitals, and IgnoreNonSpace ignores diacritics such as an umlaut,
    // because no one remembers which form a folder name actually has.
    private static int IndexOf(string text, string typed) =>
        CultureInfo.CurrentCulture.CompareInfo.IndexOf(
            text, typed, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);

    /// <summary>what places a folder, in words that never repeat the folder's own.</summary>
    private static string? DetailFor(
        MailFolderInfo folder, IReadOnlyList<MailFolderInfo> all, HashSet<string> acrossAccounts)
    {
        var parts = new List<string>();

        // Listed most distant first, so the account says where the whole folder is.
        if (acrossAccounts.Contains(folder.Name) && !string.IsNullOrWhiteSpace(folder.AccountName))
        {
            parts.Add(folder.AccountName);
        }

        parts.AddRange(Ancestors(folder, all));

        return parts.Count is 0 ? null : string.Join(" / ", parts);
    }

    /// <summary>the folders folder lies inside of, from the outermost in.</summary>
    private static IReadOnlyList<string> Ancestors(MailFolderInfo folder, IReadOnlyList<MailFolderInfo> all)
    {
        var parts = new List<string>();
        var seen = new HashSet<int>
        {
            folder.FolderId,
        };
        var walk = folder;

        while (walk.ParentServerId is { } parentId)
        {
            var parent = all.FirstOrDefault(
                other => other.AccountId == walk.AccountId
                    && string.Equals(other.ServerId, parentId, StringComparison.Ordinal));

            if (parent is null || !seen.Add(parent.FolderId))
            {
                break; // A parent missing from the list, or one already seen, ends the walk.
            }

            parts.Insert(0, parent.Name);
            walk = parent;
        }

        return parts;
    }

    private static readonly MailFolderRole[] Roles =
    [
        MailFolderRole.Inbox,
        MailFolderRole.Archive,
        MailFolderRole.Sent,
        MailFolderRole.Drafts,
        MailFolderRole.Junk,
        MailFolderRole.Trash,
    ];
}
