/*
 * Chooses, from a folder's stored state and the server's UIDVALIDITY, whether a sync pass rebuilds
 * the folder, asks for changes since a stored change number, or fetches a known UID range. The
 * choice comes back as a FolderSyncPlan.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What <see cref="ImapSyncService"/> does about one folder: a full rebuild, CONDSTORE's request for what changed
/// since a change number, or a fetch restricted to the range of UIDs already known.
/// </summary>
public sealed record FolderSyncPlan(bool Rebuild, ulong? ChangedSince, (long Low, long High)? KnownRange)
{
    /// <summary>Everything — the folder is fetched anew.</summary>
    public static FolderSyncPlan FullRebuild { get; } = new(Rebuild: true, ChangedSince: null, KnownRange: null);
}

/// <summary>
/// Decides a sync pass's shape from what its previous pass left behind. Pure, so its choice can be checked one
/// argument at a time.
///
/// A changed UIDVALIDITY, or a folder with no known UID yet, is rebuilt whole. Where the server supports change
/// numbers and one is stored, only what changed since then is asked for. Otherwise the known UID range is fetched,
/// or, where no lowest UID is known yet, no range is given.
/// </summary>
public static class FolderSyncPlanner
{
    /// <param name="storedUidValidity">The UIDVALIDITY stored for the folder.</param>
    /// <param name="highestKnownUid">0 is what a folder that has not been opened yet carries.</param>
    /// <param name="lowestKnownUid">0 where no lowest UID is known yet.</param>
    /// <param name="storedModSeq">The change number everything known so far was read at; 0 before any pass learned one.</param>
    /// <param name="supportsModSeq">Whether the folder advertises a change number at all. Without CONDSTORE no change request can be asked.</param>
    public static FolderSyncPlan Plan(long storedUidValidity, long serverUidValidity, long highestKnownUid, long lowestKnownUid, long storedModSeq, bool supportsModSeq)
    {
        // Checked first: once UIDVALIDITY differs, stored UIDs no longer name the same messages,
        // so no other argument matters.
        if (storedUidValidity != serverUidValidity) return FolderSyncPlan.FullRebuild;

        // A highest known UID of 0 or below leaves nothing stored to compare against.
        if (highestKnownUid <= 0) return FolderSyncPlan.FullRebuild;

        // Needs both CONDSTORE support and a stored number above 0, so the cast to ulong keeps the
        // value. Example: support with stored 12345 gives ChangedSince 12345 and no range.
        if (supportsModSeq && storedModSeq > 0) return new FolderSyncPlan(Rebuild: false, ChangedSince: (ulong)storedModSeq, KnownRange: null);

        // A lowest UID above 0 gives the range, so lowest 40 and highest 90 give (40, 90). A
        // lowest of 0 gives no range, while Rebuild stays false.
        var known = lowestKnownUid is > 0 ? (lowestKnownUid, highestKnownUid) : ((long, long)?)null;
        return new FolderSyncPlan(Rebuild: false, ChangedSince: null, KnownRange: known);
    }
}
