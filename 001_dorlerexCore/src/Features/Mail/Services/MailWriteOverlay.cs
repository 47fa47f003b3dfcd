/*
 * Adjusts what the app shows of its mail for operations still queued and for hidden folders, as
 * query predicates and as per-placement answers. The constructor builds a single map, m_leaving,
 * from placement id to destination folder. It fills the map from queued moves, then from the
 * standsFor mappings, then from taken-along placements, and finally nulls any destination that is
 * hidden. StandsIn, StandsAnywhere, ShownIn, DestinationOf and Leaving read that map. Apply, Over
 * and HeldFlags carry the flag changes queued on one placement over to the placements mapped to
 * it. Nothing changes after construction.
 */
namespace dorlerex.Core.Features.Mail.Services;

using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using System.Linq.Expressions;

/// <summary>
/// The read side of pending writes: how everything the app shows of its own mail adjusts
/// for the operations still queued, so that an operation is immediate even though the
/// server has not yet made it.
/// </summary>
/// <remarks>
/// Two different things are kept apart: queued operations, which change a message's flags
/// or take it out of the folder it is stored in, and hidden folders, which show none of
/// their mail.
/// </remarks>
public sealed class MailWriteOverlay
{
    private readonly PendingWriteOverlay m_queued;
    private readonly PendingFolderOverlay m_folders;
    private readonly IReadOnlySet<int> m_hidden;

    /// <summary>Placements leaving the folder they are stored in, and where they are going; null when they show nowhere</summary>
    private readonly Dictionary<int, int?> m_leaving;

    /// <summary>
    /// For each placement among the keys, the placement whose queued operations also apply to it.
    /// </summary>
    private readonly IReadOnlyDictionary<int, int> m_standsFor;

    /// <param name="queued">Queued operations, folded</param>
    /// <param name="folders">What queued folder changes amount to</param>
    /// <param name="hiddenFolders">Folders that have a delete queued, or were removed, on demand or earlier</param>
    /// <param name="takenAlong">The connected placements of hidden conversations – moved and folderless, otherwise invisible here</param>
    /// <param name="standsFor">Each orphan's stand-in, keyed by the orphan itself; folded into <paramref name="queued"/> already</param>
    public MailWriteOverlay(
        PendingWriteOverlay queued,
        PendingFolderOverlay folders,
        IReadOnlySet<int> hiddenFolders,
        IEnumerable<int> takenAlong,
        IReadOnlyDictionary<int, int> standsFor)
    {
        ArgumentNullException.ThrowIfNull(queued);
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(hiddenFolders);
        ArgumentNullException.ThrowIfNull(takenAlong);
        ArgumentNullException.ThrowIfNull(standsFor);

        m_queued = queued;
        m_folders = folders;
        m_hidden = hiddenFolders;
        m_standsFor = standsFor;

        // Seeds the map with each queued move's destination as queued.DestinationOf reports it,
        // which may be null.
        m_leaving = queued.Leaving.ToDictionary(placementId => placementId, queued.DestinationOf);

        // TryAdd keeps an entry already set by a queued move, so a placement moving on its own
        // keeps its own destination rather than inheriting one.
        foreach (var (orphanId, placementId) in standsFor)
            m_leaving.TryAdd(orphanId, queued.DestinationOf(placementId));

        // Taken-along placements get a null destination, meaning they show nowhere, unless an
        // earlier step already gave them one.
        foreach (var connectedId in takenAlong)
            m_leaving.TryAdd(connectedId, null);

        // A move only takes a message to where it goes while that is somewhere the app shows:
        // a message headed for a hidden folder has nowhere to appear.
        foreach (var (placementId, destinationId) in m_leaving.ToList())
        {
            if (destinationId is { } id && m_hidden.Contains(id))
                m_leaving[placementId] = null;
        }
    }

    /// <summary>What queued changes amount to for folders</summary>
    public PendingFolderOverlay Folders => m_folders;

    /// <summary>Folders the app shows none of the mail of</summary>
    public IReadOnlyCollection<int> HiddenFolders => m_hidden;

    /// <summary>
    /// Placements standing in the given folders, with every queued move taken into account:
    /// a message leaves the folder the moment it is queued to move. Searching a moved
    /// message for its old folder must not turn up a stale row.
    /// </summary>
    public Expression<Func<MailFolderMessageEntity, bool>> StandsIn(IEnumerable<int> folderIds)
    {
        ArgumentNullException.ThrowIfNull(folderIds);

        // A hidden folder shows nothing.
        var folders = folderIds.Where(folderId => !m_hidden.Contains(folderId)).ToList();

        // With no move queued, folder membership is the whole test. Hidden folders were already
        // dropped, so a request for only hidden folders matches nothing.
        if (m_leaving.Count == 0)
            return p => folders.Contains(p.FolderId);

        // A leaving placement no longer stands where it is stored, and one moving into
        // one of the folders stands there already.
        var leaving = m_leaving.Keys.ToList();
        // Example: placement 7 is stored in folder 3 and moving to folder 5. StandsIn([5])
        // includes it through movedIn, while StandsIn([3]) excludes it because it is leaving. A
        // null destination never counts as moving in.
        var movedIn = m_leaving.Where(entry => entry.Value is { } destination && folders.Contains(destination))
            .Select(entry => entry.Key)
            .ToList();

        return p => (folders.Contains(p.FolderId) && !leaving.Contains(p.Id))
            || movedIn.Contains(p.Id);
    }

    /// <summary>Placements that stand in some shown folder, with queued moves taken into account</summary>
    /// <remarks>Used by reads that do not filter by folder at all – the whole-account counts and list</remarks>
    public Expression<Func<MailFolderMessageEntity, bool>> StandsAnywhere()
    {
        // Gone placements show in no folder at all, either because they were taken along or
        // because they are headed for a hidden folder.
        var gone = m_leaving.Where(leaving => leaving.Value is null)
            .Select(leaving => leaving.Key)
            .ToList();

        // With no hidden folder, only the gone placements need excluding, and when there are none
        // of those either, every row matches.
        if (m_hidden.Count == 0)
            return gone.Count == 0 ? _ => true : p => !gone.Contains(p.Id);

        var hidden = m_hidden.ToList();
        // Example: placement 9 is stored in hidden folder 4 and moving to shown folder 6. It is
        // not gone and is in movedOut, so it passes despite being stored in folder 4.
        var movedOut = m_leaving.Where(leaving => leaving.Value is not null)
            .Select(leaving => leaving.Key)
            .ToList();

        return p => !gone.Contains(p.Id) && (!hidden.Contains(p.FolderId) || movedOut.Contains(p.Id));
    }

    /// <summary>Whether a folder's mail stays hidden, whatever else is queued</summary>
    public bool Hides(int folderId) => m_hidden.Contains(folderId);

    /// <summary>
    /// The folder a stored placement is shown in, taking queued moves into account.
    /// Null when it stands nowhere: a message leaving a folder that is going away shows in none.
    /// </summary>
    public int? ShownIn(int placementId, int storedFolderId)
    {
        // A leaving placement's entry wins over its stored folder even when it is null. Otherwise
        // a hidden stored folder shows the placement nowhere. For example, ShownIn(7, 3) gives 5
        // for the move traced above.
        if (m_leaving.TryGetValue(placementId, out var destination))
            return destination;

        return m_hidden.Contains(storedFolderId) ? null : storedFolderId;
    }

    /// <summary>The name a folder is shown under while a rename of it is queued</summary>
    public string NameOf(MailFolderEntity folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        // Falls back to the stored local name when no rename is queued.
        return m_folders.NameOf(folder.Id) ?? folder.LocalName;
    }

    /// <summary>The folder a queued move is taking the placement to, null when it is not moving</summary>
    public int? DestinationOf(int placementId) => m_leaving.GetValueOrDefault(placementId);

    /// <summary>
    /// The placement whose queued operations the stored one's are folded into: the one it
    /// stands for, or itself for the rest.
    /// </summary>
    public int QueuedPlacementOf(int placementId) => m_standsFor.GetValueOrDefault(placementId, placementId);

    /// <summary>The flags to show for a placement, with its queued operations applied</summary>
    public MailMessageFlags Apply(int placementId, MailMessageFlags flags)
    {
        // First applies the placement's own queued changes, then applies those queued on the
        // placement it stands for to that result.
        var applied = m_queued.Apply(placementId, flags);

        return m_standsFor.TryGetValue(placementId, out var queuedOn)
            ? m_queued.Apply(queuedOn, applied)
            : applied;
    }

    /// <summary>
    /// A thread adjusted for queued operations: each message gets its own, and the thread's
    /// flags are folded from theirs.
    /// </summary>
    public MailListEntry Over(MailListEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // With nothing queued, the entry comes back unchanged and its thread flags are not
        // refolded.
        if (m_queued.IsEmpty)
            return entry;

        // A lone message has no children to fold, so only its own flags are adjusted.
        if (entry.Children.Count == 0)
            return entry with { Flags = Apply(entry.PlacementId, entry.Flags) };

        var children = entry.Children.Select(
            message => message with { Flags = Apply(message.PlacementId, message.Flags) })
            .ToList();

        // The thread's flags are refolded from the adjusted messages rather than derived from the
        // stored thread flags.
        return entry with
        {
            Flags = ConversationFold.Fold(children.Select(message => message.Flags)),
            Messages = children,
        };
    }

    /// <summary>Every held flag, repeated for each placement standing in for the one it is held on</summary>
    public IReadOnlyList<HeldFlag> HeldFlags()
    {
        // Item1 is the placement the flag is held on, which is the value the loop below matches
        // against.
        var held = m_queued.HeldFlags
            .Select(value => new HeldFlag(value.Item1, value.Item2, value.Item3))
            .ToList();

        // For each mapping, every flag held on the mapped-to placement is copied under the
        // mapping's key. A placement held on by several keys is therefore reported once per key.
        foreach (var (standIn, queuedOn) in m_standsFor)
        {
            held.AddRange(m_queued.HeldFlags
                .Where(value => value.Item1 == queuedOn)
                .Select(value => new HeldFlag(standIn, value.Item2, value.Item3)));
        }

        return held;
    }

    /// <summary>The placements a queued move is taking away, with where each is heading</summary>
    public IReadOnlyDictionary<int, int?> Leaving() => m_leaving;
}
