/*
 * Remembers which accounts hold Gmail's all-mail folder, taken from the folder list last passed to
 * Learn, and uses that set to title a list scope. Until Learn runs, the set is empty and every
 * archive keeps its scope's own title.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What a folder is shown as. Gmail labels the folder holding the whole mailstore [Gmail]/All
/// Mail, with no flag saying so.
/// </summary>
public sealed class MailFolderNaming
{
    /// <summary>Remembers which accounts hold Gmail's "all mail" folder.</summary>
    public void Learn(IEnumerable<MailFolderInfo> folders)
    {
        // Replaces the set instead of adding to it, so an account that is missing from the latest
        // list loses its mark, and repeated account ids collapse to one entry.
        m_everything = folders.Where(folder => folder.IsAllMail).Select(folder => folder.AccountId).ToHashSet();
    }

    /// <summary>
    /// What holds this scope, for the window title. An account's archive is called
    /// <see cref="MailFolderLabels.Everything"/> where that account holds Gmail's all-mail folder.
    /// </summary>
    public string Title(MailListScope scope)
    {
        // A Folder scope always takes its own title. Only an Archive-role scope with a non-null
        // account id reaches the set check, and anything else falls back to the scope's title.
        var title = scope switch
        {
            MailListScope.Folder folder => folder.Title,
            { Role: MailFolderRole.Archive, AccountId: { } account } when m_everything.Contains(account) => MailFolderLabels.Everything,
            _ => scope.Title
        };

        return title;
    }

    /// <summary>Accounts among the folders handed to <see cref="Learn"/> that hold an all-mail folder.</summary>
    private HashSet<int> m_everything = [];
}
