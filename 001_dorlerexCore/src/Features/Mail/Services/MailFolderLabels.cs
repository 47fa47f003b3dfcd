/*
 * Maps each folder role to the one local name it shows under, and maps a typed word back to a
 * role. The three-argument Label keeps an ordinary folder's own name. For a system folder it
 * checks for Gmail's all-mail folder before it looks up the role. Role accepts either the enum
 * name or that local label.
 */
using System;
using System.Linq;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The one spelling of each system folder's name, shared everywhere it is shown — the sidebar,
/// the list heading and the "move" menu.
/// </summary>
public static class MailFolderLabels
{
    /// <summary>Gmail's "[Gmail]/All Mail": no IMAP flag reaches it, so it is our own.</summary>
    public const string Everything = "Alle Nachrichten";

    /// <summary>Moved locally, queued for the next sync. Outlook's "Outbox".</summary>
    public const string Outbox = "Postausgang";

    /// <summary>
    /// What a folder is called for the reader. An ordinary folder keeps its own name. Gmail's
    /// all-mail folder carries a role, but a role lookup would misname it Archiv.
    /// </summary>
    public static string Label(MailFolderRole role, string localName, bool isAllMail = false)
    {
        // For role Folder, isAllMail is ignored and localName is returned. For any other role,
        // isAllMail wins, so an Archive-role all-mail folder yields Everything, and an Inbox-role
        // one would too.
        var result = role != MailFolderRole.Folder ? isAllMail ? Everything : Label(role)
            : localName;

        return result;
    }

    /// <summary>What a role is called. Never falls back to the enum: nobody reads "Inbox".</summary>
    public static string Label(MailFolderRole role) => role switch
    {
        MailFolderRole.Inbox => "Posteingang",
        MailFolderRole.Sent => "Gesendet",
        MailFolderRole.Drafts => "Entwürfe",
        MailFolderRole.Archive => "Archiv",
        MailFolderRole.Junk => "Spam",
        MailFolderRole.Trash => "Papierkorb",
        _ => role.ToString()
    };

    /// <summary>The role a spoken word names, under either of its spellings, or nothing.</summary>
    public static MailFolderRole? Role(string word)
    {
        // Casting to nullable lets FirstOrDefault return null, not the enum's default, when
        // nothing matches, and skipping Folder means no word maps to it. For example, " spam "
        // trims to "spam" and matches Junk through its label "Spam", while "junk" matches Junk
        // through the enum name.
        var result = string.IsNullOrWhiteSpace(word) ? null
            : Enum.GetValues<MailFolderRole>().Cast<MailFolderRole?>().FirstOrDefault(role =>
                role != MailFolderRole.Folder && (string.Equals(role.ToString(), word.Trim(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Label(role.Value), word.Trim(), StringComparison.OrdinalIgnoreCase)));

        return result;
    }
}
