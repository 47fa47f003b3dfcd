/*
 * Carries out server-side folder writes for a mail account and builds the question shown before a
 * deletion. Each public write goes through OneAtATimeAsync, so one SemaphoreSlim lets only one
 * create, rename, move or delete run at a time. AskToRemoveAsync only reads, and it runs outside
 * that gate. Every checked method follows the same order: reload the stored folder list, resolve
 * the target, refuse protected folders, fetch the account's catalogue, check the name against the
 * siblings at the destination level, and only then hand the change to the writer. Folder hierarchy
 * is expressed by a folder's ParentServerId equalling another folder's ServerId within the same
 * account.
 */

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Anlegen, Umbenennen, Verschieben und Löschen von Ordnern am Server. Es läuft immer nur
/// ein Schreibvorgang zugleich.
/// </summary>
public sealed class MailFolderActionService
{
    /// <summary>
    /// Source of the stored folder list, which every operation reloads so its checks run against a
    /// fresh snapshot.
    /// </summary>
    private readonly MailFolderQuery m_folders;

    /// <summary>
    /// Performs the server changes and supplies each account's catalogue, whose Separator decides
    /// whether nesting is possible at all.
    /// </summary>
    private readonly MailFolderQueueWriter m_writer;

    /// <summary>
    /// An initial and maximum count of one makes this an awaitable mutex; a plain lock could not be
    /// held across the awaits inside a write.
    /// </summary>
    private readonly SemaphoreSlim m_gate = new(1, 1);

    public MailFolderActionService(MailFolderQuery folders, MailFolderQueueWriter writer)
    {
        m_folders = folders;
        m_writer = writer;
    }

    /// <summary>
    /// Legt einen Ordner unter <paramref name="parent"/> an, ohne Elternordner auf der obersten
    /// Ebene des Kontos <paramref name="accountId"/>.
    /// </summary>
    public Task<FolderWriteOutcome> CreateAsync(
        int? accountId,
        MailFolderTarget? parent,
        string name,
        CancellationToken cancellationToken = default
    ) => OneAtATimeAsync(() => CreateCheckedAsync(accountId, parent, name, cancellationToken), cancellationToken);

    /// <summary>Benennt einen Ordner um.</summary>
    public Task<FolderWriteOutcome> RenameAsync(
        MailFolderTarget? folder,
        string name,
        CancellationToken cancellationToken = default
    ) => OneAtATimeAsync(() => RenameCheckedAsync(folder, name, cancellationToken), cancellationToken);

    /// <summary>
    /// Verschiebt einen Ordner in <paramref name="into"/>; ohne Ziel auf die oberste Ebene
    /// seines Kontos.
    /// </summary>
    public Task<FolderWriteOutcome> MoveAsync(
        MailFolderTarget? folder,
        MailFolderTarget? into,
        CancellationToken cancellationToken = default
    ) => OneAtATimeAsync(() => MoveCheckedAsync(folder, into, cancellationToken), cancellationToken);

    /// <summary>
    /// Stellt die Rückfrage vor dem Löschen eines Ordners zusammen, mit der Zahl seiner Mails
    /// und den Namen seiner Unterordner. Darf der Ordner nicht gelöscht werden, steht dort der Grund.
    /// </summary>
    public async Task<FolderRemovalAsk> AskToRemoveAsync(
        MailFolderTarget? folder,
        CancellationToken cancellationToken = default
    )
    {
        // The gate is not taken here, so this answer can be stale by the time RemoveAsync runs;
        // RemoveCheckedAsync therefore repeats the lookup and the protection check.
        var stored = await m_folders.GetFoldersAsync(cancellationToken);
        var target = Resolve(folder, stored);
        if (target == null)
            return new FolderRemovalAsk(null, folder == null ? "Kein Ordner ausgewählt." : "Dieser Ordner ist nicht bekannt.");

        // A protected folder yields only a reason and no question, so the caller always gets
        // exactly one of the two.
        var refusal = MayNotChange(target);
        if (refusal != null)
            return new FolderRemovalAsk(null, refusal.Text);

        var title = FolderWriteWords.RemoveTitle(target.Name);

        var total = target.Total;

        var inside = new List<string>();
        // Inside yields only direct children, so grandchildren are not named in the message.
        inside.AddRange(Inside(stored, target));

        return new FolderRemovalAsk(
            new FolderRemovalQuestion(
                title,
                FolderRemovalWords.Message(total, inside),
                "Löschen",
                "Abbrechen"
            ),
            null
        );
    }

    /// <summary>Löscht einen Ordner.</summary>
    public Task<FolderWriteOutcome> RemoveAsync(
        MailFolderTarget? folder,
        CancellationToken cancellationToken = default
    ) => OneAtATimeAsync(() => RemoveCheckedAsync(folder, cancellationToken), cancellationToken);

    private async Task<FolderWriteOutcome> OneAtATimeAsync(
        Func<Task<FolderWriteOutcome>> write,
        CancellationToken cancellationToken
    )
    {
        // If cancellation fires while waiting, the exception is thrown before the try, so Release
        // is correctly skipped for a gate that was never entered.
        await m_gate.WaitAsync(cancellationToken);
        try
        {
            // The delegate starts only once the gate is held, so the snapshot it loads already
            // reflects every earlier write.
            return await write();
        }
        finally
        {
            m_gate.Release();
        }
    }

    private async Task<FolderWriteOutcome> CreateCheckedAsync(
        int? accountId,
        MailFolderTarget? parent,
        string name,
        CancellationToken cancellationToken
    )
    {
        var stored = await m_folders.GetFoldersAsync(cancellationToken);

        MailFolderInfo? ofParent = null;
        if (parent != null)
        {
            // When an account is given, the parent must belong to it; a parent from another
            // account is treated as unknown.
            ofParent = Find(parent, stored);
            if (ofParent == null || (accountId != null && ofParent.AccountId != accountId.Value))
                return Refused("Dieser Ordner ist nicht bekannt.");
        }

        (int, MailFolderInfo?)? place = ofParent == null && accountId != null
            ? (accountId.Value, null)
            : FolderWriteRule.PlaceOf(ofParent, stored);
        // With no parent but an account, the folder goes to that account's top level; otherwise
        // PlaceOf decides. A null place means no account could be determined.
        if (place == null)
            return Refused("Kein Konto ausgewählt: bitte den übergeordneten Ordner angeben.");
        var (placeAccount, placeParent) = place.Value;

        var catalogue = await m_writer.NamespaceAsync(placeAccount, cancellationToken);
        if (catalogue == null)
            return Refused("Die Ordner dieses Kontos wurden noch nicht geladen.");

        // Without a hierarchy separator a nested name cannot be expressed, so only top-level
        // creation stays allowed.
        if (placeParent != null && catalogue.Separator == null)
            return Refused("In diesem Konto lassen sich keine Unterordner anlegen.");

        var typed = name?.Trim() ?? string.Empty;

        // At the top level, the siblings are the account's folders whose ParentServerId is null.
        var siblings = placeParent != null
            ? Inside(stored, placeParent)
            : stored.Where(f => f.AccountId == placeAccount && f.ParentServerId == null).Select(f => f.Name);

        var refusal = Refusal(FolderWriteRule.MayBeCalled(name, catalogue.Separator, siblings), catalogue.Separator);
        if (refusal != null)
            return refusal;

        // No success flag is returned here. Done follows once the call completes, and an exception
        // propagates through OneAtATimeAsync's finally.
        await m_writer.CreateAsync(placeAccount, placeParent, typed, catalogue, cancellationToken);
        return Done(FolderWriteWords.Created(typed));
    }

    private async Task<FolderWriteOutcome> RenameCheckedAsync(
        MailFolderTarget? folder,
        string name,
        CancellationToken cancellationToken
    )
    {
        var stored = await m_folders.GetFoldersAsync(cancellationToken);
        var target = Resolve(folder, stored);

        if (target == null)
            return Refused(folder == null ? "Kein Ordner ausgewählt." : "Dieser Ordner ist nicht bekannt.");
        // Uses the same protection rule as deletion and the removal question.
        var refusalWithdrawal = MayNotChange(target);
        if (refusalWithdrawal != null)
            return refusalWithdrawal;

        var catalogue = await m_writer.NamespaceAsync(target.AccountId, cancellationToken);
        if (catalogue == null)
            return Refused("Die Ordner dieses Kontos wurden noch nicht geladen.");

        var wanted = name?.Trim() ?? string.Empty;

        // The target itself is excluded so its current name cannot clash with itself. A null
        // ParentServerId on both sides counts as the same top level.
        var siblings = stored
            .Where(other => other.AccountId == target.AccountId
                && other.FolderId != target.FolderId
                && string.Equals(other.ParentServerId, target.ParentServerId, StringComparison.Ordinal))
            .Select(other => other.Name);

        var refusal = Refusal(FolderWriteRule.MayBeCalled(name, catalogue.Separator, siblings), catalogue.Separator);
        if (refusal != null)
            return refusal;

        // A name that is equal after trimming skips the server call but still reports success. For
        // example, "Archiv " for folder "Archiv" trims to "Archiv".
        if (string.Equals(wanted, target.Name, StringComparison.Ordinal))
            return Done(FolderWriteWords.Renamed(wanted));

        // A false result from the writer is reported as an unknown folder.
        return await m_writer.RenameAsync(target, wanted, cancellationToken)
            ? Done(FolderWriteWords.Renamed(wanted))
            : Refused("Dieser Ordner ist nicht bekannt.");
    }

    private async Task<FolderWriteOutcome> MoveCheckedAsync(
        MailFolderTarget? folder,
        MailFolderTarget? into,
        CancellationToken cancellationToken
    )
    {
        var stored = await m_folders.GetFoldersAsync(cancellationToken);

        var target = Resolve(folder, stored);

        if (target == null) return Refused(folder == null ? "Kein Ordner ausgewählt." : "Dieser Ordner ist nicht bekannt.");

        // Only the folder's MayChange flag is checked here, with a fixed refusal text.
        if (!target.MayChange) return Refused("Dieser Ordner gehört zum Konto und lässt sich nicht verschieben.");

        // A null destination without a reason means the top level of the folder's own account.
        var (destination, refusalContradiction) = DestinationOf(target, into, stored);
        if (refusalContradiction != null)
            return Refused(refusalContradiction);

        var catalogue = await m_writer.NamespaceAsync(target.AccountId, cancellationToken);
        if (catalogue == null)
            return Refused("Die Ordner dieses Kontos wurden noch nicht geladen.");

        if (destination != null && catalogue.Separator == null)
            return Refused("In diesen Ordner lässt sich kein Ordner verschieben.");

        // A null parent id makes the sibling set the account's top-level folders.
        var parentServerId = destination?.ServerId;

        var siblings = stored
            .Where(other => other.AccountId == target.AccountId
                && other.FolderId != target.FolderId
                && string.Equals(other.ParentServerId, parentServerId, StringComparison.Ordinal))
            .Select(other => other.Name);

        // The folder keeps its name, so the check is whether that name already exists among the
        // siblings at the destination.
        var refusal = Refusal(FolderWriteRule.MayBeCalled(target.Name, catalogue.Separator, siblings), catalogue.Separator);
        if (refusal != null)
            return refusal;

        if (!await m_writer.MoveAsync(target, destination, cancellationToken))
            return Refused("Dieser Ordner ist nicht bekannt.");

        return Done(destination == null
            ? FolderWriteWords.MovedUp(target.Name)
            : FolderWriteWords.Moved(target.Name, destination.Name));
    }

    private async Task<FolderWriteOutcome> RemoveCheckedAsync(
        MailFolderTarget? folder,
        CancellationToken cancellationToken
    )
    {
        var stored = await m_folders.GetFoldersAsync(cancellationToken);
        var target = Resolve(folder, stored);

        if (target == null)
            return Refused(folder == null ? "Kein Ordner ausgewählt." : "Dieser Ordner ist nicht bekannt.");
        var refusal = MayNotChange(target);
        if (refusal != null)
            return refusal;

        await m_writer.DeleteAsync(target, cancellationToken);
        return Done(FolderWriteWords.Removed(target.Name));
    }

    /// <summary>
    /// Das Ziel einer Verschiebung; <c>null</c> heißt: die oberste Ebene des Kontos. Ist ein
    /// Grund gesetzt, wird nicht verschoben.
    /// </summary>
    private static (MailFolderInfo? destination, string? refusal) DestinationOf(
        MailFolderInfo target,
        MailFolderTarget? into,
        IReadOnlyList<MailFolderInfo> stored
    )
    {
        // A missing target and the plain Folder role both stand for the top level. A folder that
        // is already there is refused instead of being moved onto itself.
        if (into is null || (into is MailFolderTarget.Role(MailFolderRole.Folder)))
        {
            return target.ParentServerId != null
                ? (null, null)
                : (null, "Der Ordner liegt schon dort.");
        }

        var destination = Find(into, stored);
        if (destination == null)
            return (null, "Dieser Ordner ist nicht bekannt.");

        if (destination.AccountId != target.AccountId)
            return (null, "Ein Ordner lässt sich nur innerhalb seines Kontos verschieben.");

        if (destination.FolderId == target.FolderId)
            return (null, "Ein Ordner lässt sich nicht in sich selbst verschieben.");

        if (!destination.MayChange)
            return (null, "In diesen Ordner lässt sich kein Ordner verschieben.");

        // Moving a folder under one of its own descendants would make the parent chain circular.
        if (IsWithin(destination, target, stored))
            return (null, "Ein Ordner lässt sich nicht in einen seiner Unterordner verschieben.");

        // A destination that is already the folder's parent would be a no-op, so it is refused.
        return string.Equals(destination.ServerId, target.ParentServerId, StringComparison.Ordinal)
            ? (null, "Der Ordner liegt schon dort.")
            : (destination, null);
    }

    /// <summary>
    /// Ob <paramref name="folder"/> unterhalb von <paramref name="ancestor"/> liegt. Gesucht wird
    /// entlang der Eltern aufwärts, höchstens so viele Schritte, wie das Konto Ordner hat.
    /// </summary>
    private static bool IsWithin(MailFolderInfo folder, MailFolderInfo ancestor, IReadOnlyList<MailFolderInfo> stored)
    {
        // Grouping keeps the first folder for each duplicate ServerId, so ToDictionary cannot
        // throw on repeated keys.
        var onAccount = stored
            .Where(other => other.AccountId == ancestor.AccountId)
            .GroupBy(other => other.ServerId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        var cursor = folder.ParentServerId;
        // The guard ends a circular parent chain. With A under B, B under A and two folders, the
        // walk stops after two steps and returns false.
        for (var guard = 0; cursor != null && guard < onAccount.Count; guard++)
        {
            if (string.Equals(cursor, ancestor.ServerId, StringComparison.Ordinal))
                return true;
            // A parent id with no stored folder ends the walk, and the result is then false.
            cursor = onAccount.TryGetValue(cursor, out var parent) ? parent.ParentServerId : null;
        }

        return false;
    }

    /// <summary>Der Grund, der eine Änderung am Ordner verbietet; <c>null</c> heißt: erlaubt.</summary>
    private static FolderWriteOutcome? MayNotChange(MailFolderInfo folder)
        => Refusal(FolderWriteRule.MayChange(folder.Role, folder.IsAllMail), null);

    /// <summary>Die Ablehnung zu einer <see cref="FolderWriteRefusal"/>; <c>null</c> heißt: erlaubt.</summary>
    private static FolderWriteOutcome? Refusal(FolderWriteRefusal refusal, char? separator)
        => refusal == FolderWriteRefusal.None ? null : Refused(FolderWriteRule.Says(refusal, separator));

    private static FolderWriteOutcome Refused(string text) => new(FolderWriteStatus.Refused, text);

    private static FolderWriteOutcome Done(string text) => new(FolderWriteStatus.Done, text);

    private static MailFolderInfo? Resolve(MailFolderTarget? target, IEnumerable<MailFolderInfo> stored)
        => target is null ? null : Find(target, stored);

    /// <summary>
    /// A role target takes the first stored folder with that role that is not IsAllMail, from any
    /// account. Any other kind of target yields null.
    /// </summary>
    private static MailFolderInfo? Find(MailFolderTarget target, IEnumerable<MailFolderInfo> stored) => target switch
    {
        MailFolderTarget.Folder(int folderId) => stored.FirstOrDefault(info => info.FolderId == folderId),
        MailFolderTarget.Role(MailFolderRole value) => stored
            .FirstOrDefault(info => info.Role == value && !info.IsAllMail),
        _ => null,
    };

    /// <summary>
    /// Matches only direct children by comparing ParentServerId with the folder's ServerId inside
    /// one account.
    /// </summary>
    private static IEnumerable<string> Inside(IEnumerable<MailFolderInfo> stored, MailFolderInfo folder) =>
        stored.Where(other => other.AccountId == folder.AccountId
            && string.Equals(other.ParentServerId, folder.ServerId, StringComparison.Ordinal))
            .Select(other => other.Name);
}
