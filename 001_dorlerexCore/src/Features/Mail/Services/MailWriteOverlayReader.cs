/*
 * Reads one snapshot of the pending write queue and turns it into a MailWriteOverlay, querying the
 * local store only when the queued writes call for it. ReadAsync builds the message and folder
 * overlays from that snapshot, then adds three pieces drawn from the store: the folders hidden
 * given the stored parent tree, the other placements taken along by moves into the bin, and the
 * placements that queued undos bring back. Each helper opens its own short-lived context from the
 * factory, so the queries share no tracked state.
 */
using System.Collections.ObjectModel;
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Turns the writes still waiting in the pending queue into the overlay readers apply on top of what the
/// local store holds, so a message shows where its queued move puts it and a folder whose delete waits is
/// hidden until the server has agreed.
/// </summary>
public sealed class MailWriteOverlayReader
{
    private readonly PendingWrites m_queue;
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;

    public MailWriteOverlayReader(PendingWrites queue, IDbContextFactory<MailDbContext> dbFactory)
    {
        m_queue = queue;
        m_dbFactory = dbFactory;
    }

    public async Task<MailWriteOverlay> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Both overlays come from this one snapshot, so they agree on which writes are still
        // pending.
        var pending = await m_queue.SnapshotAsync(cancellationToken);

        var queued = new PendingWriteOverlay(pending);
        var folders = new PendingFolderOverlay(pending);

        // The whole folder table is read only when some folder delete is queued; otherwise the
        // hidden set is empty.
        var stored = folders.Deleted.Count is 0
                         ? (IReadOnlySet<int>)new HashSet<int>()
                         : folders.Hidden(await StoredParentsAsync(cancellationToken));

        // Other placements of messages whose move into the bin takes every folder along.
        var takenAlong = queued.IntoBin.Count is 0
                             ? (IReadOnlyList<int>)Array.Empty<int>()
                             : await TakenAlongAsync(queued.IntoBin.ToArray(), cancellationToken);

        // Without queued undos, nothing is brought back and no copy placements join the extra
        // list.
        if (queued.Undoing.Count is 0)
            return new MailWriteOverlay(queued, folders, stored, takenAlong, ReadOnlyDictionary<int, int>.Empty);

        // Placements an undo still has to bring back, keyed to the undo that brings them.
        var broughtBack = await BroughtBackAsync(queued.Undoing, cancellationToken);

        // Placements named by undos as their CopyPlacementId are passed along with the taken-along
        // placements.
        var copies = queued.Undoing.Values.Where(static undo => undo.CopyPlacementId.HasValue).Select(static undo => undo.CopyPlacementId!.Value);

        return new MailWriteOverlay(
            queued,
            folders,
            stored,
            Enumerable.Concat(takenAlong, copies),
            broughtBack);
    }

    /// <summary>
    /// The stored parent folder of every folder, found by matching the folder's parent server id against the
    /// server ids of the folders in the same account. A folder without a known parent maps to null.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, int?>> StoredParentsAsync(CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        var folders = await db.MailFolders.AsNoTracking()
                              .Select(f => new { f.Id, f.AccountId, f.ServerId, f.ParentServerId })
                              .ToListAsync(cancellationToken);

        // Server ids are matched within one account, so the key pairs AccountId with ServerId;
        // ToDictionary throws if two stored folders share both.
        var byPath = folders.ToDictionary(f => (f.AccountId, f.ServerId), f => f.Id);

        // Example: folder 7 in account 2 whose ParentServerId equals the ServerId of account 2's
        // folder 3 maps to 3; a null ParentServerId, or one with no stored match, maps to null.
        return folders.ToDictionary(
            f => f.Id,
            f => f.ParentServerId is { } parent && byPath.TryGetValue((f.AccountId, parent), out var id)
                     ? id
                     : (int?)null);
    }

    /// <summary>
    /// The other placements of the messages whose placements are queued to go into the bin, for the
    /// messages where moving to the bin takes every folder of the account along.
    /// </summary>
    private async Task<IReadOnlyList<int>> TakenAlongAsync(IReadOnlyList<int> intoBin, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        // Finds the message and account behind each placement queued for the bin.
        var moved = await db.MailFolderMessages.Where(p => intoBin.Contains(p.Id))
                            .Select(p => new { p.MessageId, p.Message.AccountId })
                            .ToListAsync(cancellationToken);

        var accountIds = moved.Select(p => p.AccountId)
                              .Distinct()
                              .ToList();

        // Loads every folder of the affected accounts once, so TakesEveryFolder is checked for
        // each placement in memory against the bin role.
        var folders = await db.MailFolders.Where(f => accountIds.Contains(f.AccountId)).ToListAsync(cancellationToken);
        MailFolderTarget bin = new MailFolderTarget.Role(MailFolderRole.Trash);

        var sweeping = moved.Where(p => MailMovePlanner.TakesEveryFolder(bin, p.AccountId, folders))
                            .Select(p => p.MessageId)
                            .ToList();

        if (sweeping.Count is 0)
            return Array.Empty<int>();

        // Placements already queued for the bin are left out, since the queue already covers them;
        // only the messages' remaining placements are returned.
        return await db.MailFolderMessages
                       .Where(p => sweeping.Contains(p.MessageId) && !intoBin.Contains(p.Id))
                       .Select(p => p.Id)
                       .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// For each held undo whose placement is no longer stored, the current placements of its message, each
    /// mapped to the lowest such undo of that message.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, int>> BroughtBackAsync(
        IReadOnlyDictionary<int, MoveUndoWrite> undoing,
        CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        var subjects = undoing.Keys.ToList();

        // Finds which undo subjects still exist in the store; an undo whose placement is missing
        // counts as gone.
        var held = await db.MailFolderMessages.Where(p => subjects.Contains(p.Id)).Select(p => p.Id).ToListAsync(cancellationToken);

        // Example: undos keyed 40 and 35 for message 9, neither placement stored, map message 9 to
        // 35.
        var gone = undoing.Where(undo => !held.Contains(undo.Key))
                          .GroupBy(undo => undo.Value.MessageId)
                          .ToDictionary(group => group.Key, group => group.Min(static undo => undo.Key));

        if (gone.Count is 0)
            return ReadOnlyDictionary<int, int>.Empty;

        var messageIds = gone.Keys.ToList();

        var folders = await db.MailFolderMessages
                              .Where(p => messageIds.Contains(p.MessageId))
                              .Select(p => new { p.Id, p.MessageId })
                              .ToListAsync(cancellationToken);

        // Each current placement of those messages maps to its message's lowest gone undo;
        // placement ids are unique, so no key repeats.
        return folders.ToDictionary(p => p.Id, p => gone[p.MessageId]);
    }
}
