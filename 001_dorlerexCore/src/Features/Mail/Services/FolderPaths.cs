/*
 * Builds the server path a new folder will get under a parent, or under the namespace root when
 * there is no parent.
 */
using dorlerex.Core.Common;

namespace dorlerex.Core.Features.Mail.Services;

/// Folder paths as servers hold them.
public static class FolderPaths
{
    /// The path a folder will have under parent: root level names need no delimiter at all, and
    /// anything else is the parent's own path, its delimiter and the name. Throws when the server
    /// names no delimiter for a folder that would sit below another.
    public static string Expected(MailFolderNamespace space, string? parentServerId, string name)
    {
        string parent = parentServerId ?? space.Root;

        // Example: an empty root and no parent give just the name, with no separator needed.
        if (parent.Length == 0)
            return name;

        if (space.Separator is not { } separator)
            throw new InvalidOperationException($"No folder can sit below {parent} on this server");

        // Example: parent INBOX, separator '.' and name Archiv give INBOX.Archiv.
        return $"{parent}{separator}{name}";
    }
}
