/*
 * Turns the writes pending in MailWriteOverlay into per-folder count changes. These writes are
 * held flag writes and placements leaving their folder. ReadAsync loads the stored folder and
 * flags of only the affected placements, and Of then compares each placement's stored state with
 * its state once those writes land. A placement that changes is removed from its stored folder's
 * counts using its stored flags, then added to its destination using its resulting flags. Count
 * holds the shared arithmetic, in which a missing Seen flag means unread.
 */
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// How much writes that have not been delivered yet will move one folder's Total, Unread
/// and Flagged figures.
/// </summary>
/// <param name="Total">Change to the number of messages shown in the folder.</param>
/// <param name="Unread">Change to the number of those that are unread.</param>
/// <param name="Flagged">Change to the number of those that are flagged.</param>
public readonly record struct FolderCountDelta(
    int Total,
    int Unread,
    int Flagged);

/// <summary>
/// Works out how much the writes that have not been delivered yet will still move each
/// folder's Total, Unread and Flagged figures, before the server has said anything about
/// them.
/// </summary>
public static class HeldCounts
{
    /// <summary>
    /// What the writes pending against the stored placements will move each folder's figures
    /// by.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, FolderCountDelta>> ReadAsync(
        MailDbContext db,
        MailWriteOverlay writes,
        CancellationToken cancellationToken)
    {
        var held = writes.HeldFlags();
        var leaving = writes.Leaving();
        // With nothing pending, the database is not queried and the caller gets an empty map.
        if (held.Count == 0 && leaving.Count == 0)
        {
            return new Dictionary<int, FolderCountDelta>();
        }

        // A placement can have both flag writes and a move, so the ids are deduplicated before
        // they go into the query.
        var ids = held
              .Select(entry => entry.PlacementId)
              .Concat(leaving.Keys)
              .Distinct()
              .ToList();

        // Reads only id, folder and flags, untracked, into the shape Of expects. Ids with no
        // stored row are simply absent from the result.
        var stored = await db.MailFolderMessages
                             .AsNoTracking()
                             .Where(placement => ids.Contains(placement.Id))
                             .Select(placement => new
                              {
                                  placement.Id,
                                  placement.FolderId,
                                  placement.Flags,
                              })
                             .ToDictionaryAsync(
                                  placement => placement.Id,
                                  placement => (placement.FolderId, placement.Flags),
                                  cancellationToken);

        return Of(held, leaving, stored);
    }

    /// <summary>
    /// What the held flag writes on each placement, and the folder a pending move takes it
    /// to, alter each folder's figures by.
    /// </summary>
    public static IReadOnlyDictionary<int, FolderCountDelta> Of(
        IReadOnlyList<HeldFlag> held,
        IReadOnlyDictionary<int, int?> leaving,
        IReadOnlyDictionary<int, (int FolderId, MailMessageFlags Flags)> stored)
    {
        Dictionary<int, FolderCountDelta> deltas = [];
        // The lookup groups the held writes per placement while keeping their list order, which
        // Aggregate below applies in turn.
        var byPlacement = held.ToLookup(entry => entry.PlacementId);

        foreach (var placementId in byPlacement.Select(group => group.Key).Concat(leaving.Keys).Distinct())
        {
            // A placement not found in storage moves no figure.
            if (!stored.TryGetValue(placementId, out var placement))
            {
                continue;
            }

            // Indexing a lookup with a key it lacks yields an empty sequence, so a placement with
            // only a move keeps its stored flags.
            var shown = byPlacement[placementId].Aggregate(
                placement.Flags,
                (flags, entry) => flags.With(entry.Flag, entry.Value));

            // Without a pending move the placement stays in its stored folder. A move with a null
            // destination leaves landed null, so only the removal below is counted.
            var landed = leaving.TryGetValue(placementId, out var destination)
                             ? destination
                             : placement.FolderId;

            // For example, a placement marked read and then unread again in the same folder ends
            // with its stored flags and contributes nothing.
            if (shown == placement.Flags && landed == placement.FolderId)
            {
                continue;
            }

            // For example, marking an unread placement read in folder 3 gives Total -1, Unread -1
            // followed by Total +1, Unread 0, so the net change is Unread -1. Moving it unread
            // from 3 to 7 gives folder 3 Total -1, Unread -1 and folder 7 Total +1, Unread +1.
            Count(deltas, placement.FolderId, placement.Flags, -1);
            if (landed is { } folderId)
            {
                Count(deltas, folderId, shown, 1);
            }
        }

        return deltas;
    }

    /// <summary>
    /// Adds or removes one set of flags from a folder's counts: one message, and one more
    /// message unread or flagged when that flag is set.
    /// </summary>
    private static void Count(
        Dictionary<int, FolderCountDelta> deltas,
        int folderId,
        MailMessageFlags flags,
        int sign)
    {
        // A folder not yet in the map starts from an all-zero delta. The sign is -1 for removal
        // and +1 for addition.
        var delta = deltas.GetValueOrDefault(folderId);
        deltas[folderId] = new FolderCountDelta(
            Total: delta.Total + sign,
            Unread: delta.Unread + (flags.HasFlag(MailMessageFlags.Seen) ? 0 : sign),
            Flagged: delta.Flagged + (flags.HasFlag(MailMessageFlags.Flagged) ? sign : 0));
    }
}
