/*
 * Discovers an IMAP account's folders and reports sync status for each one. The inbox is taken
 * first, then each server-advertised special folder is looked up and paired with a role, and then
 * the subscribed folders of every personal namespace are listed as plain folders. A STATUS round
 * trip, when the server supports it, fills in each folder's properties before Ref reads them.
 * Resolve then keeps one folder per role and drops names already seen, in candidate order.
 * ApplyRole later copies a chosen role onto a stored folder row.
 */
using dorlerex.Shared.Data.Entities;
using MimeKit;
using MailKit;
using MailKit.Net.Imap;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Finds the 1–6 folders K-Mail uses (Inbox, Sent, Drafts, Archive, Junk, Trash) and reports
/// what IMAP knows about each one. Everything else the account subscribes to is a <c>Folder</c>.
/// This class only looks — the caller decides what to store.
/// </summary>
public static class MailFolderResolver
{
    /// <summary>STATUS asks folders we haven't selected for their UIDVALIDITY, next UID, highest MODSEQ
    /// and message counts.</summary>
    private const StatusItems StatusWanted =
        StatusItems.HighestModSeq | StatusItems.Count | StatusItems.Unread
        | StatusItems.UidNext | StatusItems.UidValidity;

    /// <summary>
    /// Resolves every usable folder an account has, plus whether discovery ran to the end and the
    /// server's namespace. An incomplete listing is reported as such, so the folder database is
    /// not pruned against it.
    /// </summary>
    public static async Task<MailFolderSet> ResolveAsync(ImapClient client, CancellationToken cancellationToken = default)
    {
        // STATUS is only asked for where the server supports it.
        var wanted = client.Capabilities.HasFlag(ImapCapabilities.Status) ? StatusWanted : StatusItems.None;

        // The inbox is resolved before anything else, so it always heads the list and always holds
        // its role.
        var inbox = Ref(await AskedAsync(client.Inbox, wanted, cancellationToken), MailFolderRole.Inbox, isAllMail: false);

        // Sent, Drafts, Junk, Trash, Archive and All Mail are taken where the server advertises them.
        var candidates = new List<MailFolderRef>();
        // Archive and All Mail both map to the Archive role, and both are looked up, so either one
        // can supply that role.
        foreach (var (special, role) in SpecialFolders)
        {
            IMailFolder? folder = null;

            try
            {
                // GetFolder is only attempted once per special, and a throw is treated the same as
                // a missing folder.
                folder = client.GetFolder(special);
            }
            catch
            {
                // Not advertised.
            }

            if (folder is not null)
            {
                // isAllMail is true only for the All Mail special, even though its role is
                // Archive.
                candidates.Add(Ref(await AskedAsync(folder, wanted, cancellationToken), role, isAllMail: special is SpecialFolder.All));
            }
        }

        // The subscribed tree is the catch-all surface; the specials almost always overlap it, and
        // those duplicates are what <see cref="Resolve"/> settles.
        var (listed, complete) = await SubscribedAsync(client, wanted, cancellationToken);
        // Subscribed folders come after the specials, so when both report the same name the
        // special entry, with its role, is the one kept.
        candidates.AddRange(listed);

        // Completeness comes only from the subscribed listing, and a special that fails lookup
        // does not mark the set incomplete.
        return new MailFolderSet(Resolve(inbox, candidates), complete, NamespaceOf(client));
    }

    /// <summary>
    /// Picks a single folder per role, Inbox first, and drops folders reported twice. Plain
    /// folders are all kept. Pure function; the folder enumeration lives in <see cref="ResolveAsync"/>.
    /// </summary>
    public static List<MailFolderRef> Resolve(MailFolderRef inbox, IEnumerable<MailFolderRef> candidates)
    {
        var resolved = new List<MailFolderRef> { inbox };
        var roles = new HashSet<MailFolderRole> { inbox.Role };
        // Duplicates are matched on each ref's Name, ignoring case.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { inbox.Name };

        foreach (var candidate in candidates)
        {
            var isPlainFolder = candidate.Role == MailFolderRole.Folder;

            // The role test runs before the name is claimed, so a rejected role candidate leaves
            // its name free. For example, if "Archive" has already taken the Archive role, "All
            // Mail" is skipped here, and the subscribed "All Mail" that comes later is still kept
            // as a plain folder.
            if (!isPlainFolder && roles.Contains(candidate.Role))
            {
                continue; // A later folder can't displace the one already holding this role.
            }

            if (!claimed.Add(candidate.Name))
            {
                // For example, with the inbox and a special "Sent" already in, a subscribed "sent"
                // is dropped here.
                continue; // Same folder, reported twice.
            }

            if (!isPlainFolder)
            {
                roles.Add(candidate.Role);
            }

            resolved.Add(candidate);
        }

        return resolved;
    }

    /// <summary>
    /// Writes a resolved role into a folder row's flags.
    /// </summary>
    public static void ApplyRole(MailFolderEntity folder, MailFolderRole role, bool isAllMail)
    {
        // At most one role flag ends up true, because each flag compares the role against a
        // different value. A Folder role clears all six flags.
        folder.IsInbox = role == MailFolderRole.Inbox;
        folder.IsSent = role == MailFolderRole.Sent;
        folder.IsDrafts = role == MailFolderRole.Drafts;
        folder.IsArchive = role == MailFolderRole.Archive;
        folder.IsJunk = role == MailFolderRole.Junk;
        folder.IsTrash = role == MailFolderRole.Trash;
        // IsAllMail is set apart from the role, so a row can carry both IsArchive and IsAllMail.
        folder.IsAllMail = isAllMail;
    }

    /// <summary>Every subscribed, selectable folder visible through the connection's personal
    /// namespaces. A namespace whose listing fails marks the result incomplete.</summary>
    private static async Task<(List<MailFolderRef> Folders, bool Complete)> SubscribedAsync(
        ImapClient client,
        StatusItems wanted,
        CancellationToken cancellationToken)
    {
        var found = new List<MailFolderRef>();
        var complete = true;

        var unwanted = Unwanted(client);

        foreach (var ns in client.PersonalNamespaces)
        {
            try
            {
                // The listing requests the same status items as the specials, so subscribed
                // folders also arrive with their counts and UIDs.
                var listed = await client.GetFoldersAsync(ns, wanted, subscribedOnly: true, cancellationToken);

                foreach (var folder in listed)
                {
                    // Folders that cannot be selected or do not exist are dropped, along with the
                    // Important special.
                    if (folder.Attributes.HasFlag(FolderAttributes.NonExistent)
                        || folder.Attributes.HasFlag(FolderAttributes.NoSelect)
                        || unwanted.Contains(folder.FullName))
                    {
                        continue;
                    }

                    // Every subscribed folder is given the Folder role here, and any special role
                    // comes from the earlier lookups.
                    found.Add(Ref(folder, MailFolderRole.Folder, isAllMail: false));
                }
            }
            catch
            {
                // One unreachable namespace costs us its folders, not the whole account's.
                complete = false;
            }
        }

        return (found, complete);
    }

    /// <summary>The client's first personal namespace with its directory separator — NULL when
    /// the client has no personal namespaces; the separator is NULL when it is unset.</summary>
    private static MailFolderNamespace? NamespaceOf(ImapClient client)
    {
        if (client.PersonalNamespaces.Count == 0)
        {
            return null;
        }

        var ns = client.PersonalNamespaces[0];

        // A '\0' separator is reported as null. The namespace path is passed through unchanged as
        // the root.
        return new MailFolderNamespace(ns.DirectorySeparator is not '\0' ? ns.DirectorySeparator : null, ns.Path);
    }

    /// <summary>Folders left out of the subscribed listing — the server's "Important" special folder.</summary>
    private static HashSet<string> Unwanted(ImapClient client)
    {
        var unwanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // A throw or a null result both leave the set empty, and then nothing is filtered out
            // of the listing.
            var important = client.GetFolder(SpecialFolder.Important);

            if (important != null)
            {
                unwanted.Add(important.FullName);
            }
        }
        catch
        {
            // Not advertised.
        }

        return unwanted;
    }

    /// <summary>
    /// Learns a folder's UIDVALIDITY · next UID · highest MODSEQ with one STATUS round trip.
    /// Skipped when nothing is wanted or the folder is already open. Never throws: a folder whose
    /// answer fails simply has no recorded sync identity.
    /// </summary>
    private static async Task<IMailFolder> AskedAsync(IMailFolder folder, StatusItems wanted, CancellationToken cancellationToken)
    {
        if (wanted == StatusItems.None)
        {
            return folder;
        }

        try
        {
            // STATUS on a folder that's already selected would overwrite the selection's
            // connection state with a STATUS-shaped one — trade our own knowledge for nothing.
            if (!folder.IsOpen)
            {
                // StatusAsync updates the folder's own properties, and StatusOf reads them back
                // afterwards.
                await folder.StatusAsync(wanted, cancellationToken);
            }
        }
        catch
        {
            // Degraded mode, visibly.
        }

        return folder;
    }

    /// <summary>A folder's status, complete or absent: only for a folder that isn't open and
    /// whose next UID and UIDVALIDITY are known.</summary>
    private static FolderStatus? StatusOf(IMailFolder folder)
    {
        // A folder that is open always yields null, even when its values are known, and so does a
        // UIDVALIDITY of zero. Partial status is never reported.
        if (!folder.IsOpen && folder.UidNext is { } uidNext && folder.UidValidity > 0)
        {
            return new FolderStatus(
                UidValidity: folder.UidValidity,
                UidNext: uidNext.Id,
                HighestModSeq: (long)folder.HighestModSeq,
                Count: folder.Count,
                Unread: folder.Unread);
        }

        return null;
    }

    private static MailFolderRef Ref(IMailFolder folder, MailFolderRole role, bool isAllMail)
    {
        // A folder whose parent has an empty full name, such as a top-level folder under an
        // unprefixed root, is given a null parent path.
        var parentPath = folder.ParentFolder?.FullName;

        return new MailFolderRef(
            folder.FullName,
            folder.Name,
            role,
            isAllMail,
            string.IsNullOrEmpty(parentPath) ? null : parentPath,
            StatusOf(folder));
    }

    /// <summary>The specials whose server-advertised folders are taken for a role. Both Archive and
    /// All Mail map to the Archive role; whichever comes first holds it.</summary>
    private static readonly (SpecialFolder Folder, MailFolderRole Role)[] SpecialFolders =
    [
        (SpecialFolder.Sent, MailFolderRole.Sent),
        (SpecialFolder.Drafts, MailFolderRole.Drafts),
        (SpecialFolder.Junk, MailFolderRole.Junk),
        (SpecialFolder.Trash, MailFolderRole.Trash),
        (SpecialFolder.Archive, MailFolderRole.Archive),
        (SpecialFolder.All, MailFolderRole.Archive),
    ];
}
