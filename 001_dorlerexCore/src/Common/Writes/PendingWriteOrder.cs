/*
 * Decides, from one snapshot of queued rows, which row the worker takes next, which rows count as
 * being sent, and when the worker should next wake. Next and BeingSent both build a HoldBacks view
 * of the same rows, which gathers what each row must wait out: its prerequisite, flag changes
 * ahead of a move, folder creates ahead of writes into that folder, and everything earlier ahead
 * of a folder delete. Both also require a row's kind to be carried and its time to have come.
 * NextDue uses no hold-backs and reports only timing.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// Which queued rows the worker may take next, which of them are being sent, and when the next
/// one comes due.
/// </summary>
public static class PendingWriteOrder
{
    /// <summary>
    /// The row the worker should take next, or null if nothing may go.
    /// </summary>
    /// <param name="rows">Every row of the pass, in any order.</param>
    /// <param name="accountId">The account this pass is for; rows of other accounts are ignored.</param>
    /// <param name="carried">
    /// Whether this pass's session applies a row of the given kind. A kind no session carries is
    /// skipped.
    /// </param>
    /// <param name="now">The moment to measure next-attempt times against.</param>
    /// <remarks>
    /// Only rows a session carries, that have come due and that nothing holds back are taken.
    /// Folder renames and moves that were attempted before go first; of the rest the oldest
    /// request goes first.
    /// </remarks>
    public static PendingWriteRow Next(
        IReadOnlyList<PendingWriteRow> rows,
        int accountId,
        Func<PendingWriteKind, bool> carried,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(carried);

        // Gathered over every row of the snapshot, other accounts included, so a prerequisite or
        // flag change that belongs to another account still counts as a hold-back.
        HoldBacks holdBacks = new(rows);
        // Any hold-back still in the list keeps a row out, whatever its state, even when it is
        // running. OrderByDescending puts settling rows first because true sorts after false. For
        // example, a retried rename created later goes ahead of a fresh flag change created
        // earlier. Created, then Id, break ties so the pick is stable, and FirstOrDefault gives
        // null when no row qualifies.
        return rows
            .Where(row => row.AccountId == accountId
                && carried(row.Payload.Kind)
                && IsDue(row, now)
                && !holdBacks.HoldingBack(row).Any())
            .OrderByDescending(IsSettling)
            .ThenBy(row => row.Created)
            .ThenBy(row => row.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// The rows that are running, or whose turn has come and whose every hold-back is being sent too.
    /// </summary>
    public static IReadOnlyList<PendingWriteRow> BeingSent(
        IReadOnlyList<PendingWriteRow> rows,
        Func<PendingWriteKind, bool> carried,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(carried);

        HoldBacks holdBacks = new(rows);
        // Memo keyed by row id and shared across the whole call, so each row is decided once even
        // when many rows share the same prerequisites.
        Dictionary<long, bool> decided = [];
        return [.. rows.Where(row => IsBeingSent(row, holdBacks, carried, now, decided))];
    }

    /// <summary>
    /// The nearest next-attempt time still ahead of <paramref name="now"/> among rows that wait for the worker.
    /// </summary>
    public static DateTimeOffset? NextDue(
        IReadOnlyList<PendingWriteRow> rows,
        Func<PendingWriteKind, bool> carried,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(carried);

        // Running rows and rows with no next-attempt time drop out, because a lifted comparison
        // with null is false. Min over nullable times gives null when nothing is left. Rows of
        // every account count here.
        return rows
            .Where(row => carried(row.Payload.Kind) && WaitsForTheWorker(row) && row.NextAttempt > now)
            .Min(row => row.NextAttempt);
    }

    /// <summary>
    /// The requests taking their turn: running, or in line and not waiting behind one that is not.
    /// </summary>
    private static bool IsBeingSent(
        PendingWriteRow row,
        HoldBacks holdBacks,
        Func<PendingWriteKind, bool> carried,
        DateTimeOffset now,
        Dictionary<long, bool> decided)
    {
        if (decided.TryGetValue(row.Id, out bool decidedNow))
        {
            // The answer is recorded before anything recurses, so a chain that comes back round
            // starts from its remembered answer and cannot recurse for ever.
            return decidedNow;
        }

        // A provisional false is stored first: if a chain of hold-backs leads back to this row,
        // the inner call reads false, so the loop is not counted as being sent.
        decided[row.Id] = false;
        // A running row counts whatever its kind or hold-backs. Any other row counts only if every
        // hold-back counts, checked recursively. All is true for an empty sequence, so a due,
        // carried row with nothing ahead of it counts.
        bool isNow = row.State == PendingWriteState.Sending
            || (carried(row.Payload.Kind)
                && IsDue(row, now)
                && holdBacks.HoldingBack(row).All(ahead => IsBeingSent(ahead, holdBacks, carried, now, decided)));

        decided[row.Id] = isNow;
        return isNow;
    }

    /// <summary>
    /// A folder rename or folder move that has been attempted before.
    /// </summary>
    private static bool IsSettling(PendingWriteRow row)
    {
        IPendingWritePayload payload = row.Payload;
        // Attempts above zero means an earlier try happened; Next puts only these two folder kinds
        // ahead of the others.
        return row.Attempts > 0 && (payload is FolderRenameWrite or FolderMoveWrite);
    }

    /// <summary>Whether the row waits for the worker and its next attempt has come.</summary>
    private static bool IsDue(PendingWriteRow row, DateTimeOffset now)
    {
        // A row with no next-attempt time is due at once; otherwise it is due once that time is
        // reached or passed.
        return WaitsForTheWorker(row) && (row.NextAttempt is not { } due || due <= now);
    }

    private static bool WaitsForTheWorker(PendingWriteRow row)
        => row.State is PendingWriteState.Waiting or PendingWriteState.Held;

    /// <summary>Whether <paramref name="row"/>'s chain of prerequisites reaches <paramref name="prerequisiteId"/>.</summary>
    private static bool WaitsFor(PendingWriteRow row, long prerequisiteId, IReadOnlyDictionary<long, PendingWriteRow> byId)
    {
        HashSet<long> seen = [];
        PendingWriteRow? current = row;
        // Walks the DependsOn links upward. The seen set stops a chain that loops, and the walk
        // ends when a prerequisite is not among the rows, because current becomes null. For
        // example, if flag 7 depends on 5 and 5 depends on move 3, then WaitsFor(flag 7, 3) is
        // true after two steps.
        while (current?.DependsOn is long id && seen.Add(id))
        {
            if (id == prerequisiteId)
            {
                return true;
            }

            byId.TryGetValue(id, out current);
        }

        return false;
    }

    /// <summary>
    /// What ordering makes every intent wait for on behalf of the others, gathered once.
    /// </summary>
    private sealed class HoldBacks
    {
        private readonly IReadOnlyList<PendingWriteRow> m_rows;
        private readonly Dictionary<long, PendingWriteRow> m_byId;
        /// <summary>
        /// Only Flag and FolderCreate rows are needed for subject matches, so they are pulled out
        /// once. The create lookup compares subjects ordinally and gives an empty group for a
        /// subject it lacks.
        /// </summary>
        private readonly List<PendingWriteRow> m_flags;
        private readonly ILookup<string, PendingWriteRow> m_creates;

        public HoldBacks(IReadOnlyList<PendingWriteRow> rows)
        {
            m_rows = rows;
            // Row ids must be unique here, because ToDictionary throws on a repeated key.
            m_byId = rows.ToDictionary(row => row.Id);
            m_flags = rows.Where(row => row.Payload.Kind == PendingWriteKind.Flag).ToList();
            m_creates = rows
                .Where(row => row.Payload.Kind == PendingWriteKind.FolderCreate)
                .ToLookup(row => row.Subject, StringComparer.Ordinal);
        }

        /// <summary>The rows that a row must wait out.</summary>
        public IEnumerable<PendingWriteRow> HoldingBack(PendingWriteRow row)
        {
            // A prerequisite that is no longer among the rows holds nothing back.
            if (row.DependsOn is { } prerequisite && m_byId.TryGetValue(prerequisite, out PendingWriteRow? parent))
            {
                yield return parent;
            }

            if (row.Payload.Kind == PendingWriteKind.Move)
            {
                // A move waits out the flag changes queued for its subject, except those that
                // themselves wait for the move.
                foreach (PendingWriteRow flag in m_flags)
                {
                    // Without the WaitsFor check, a flag change that depends on the move and the
                    // move waiting on that flag would hold each other back, and neither would ever
                    // be taken.
                    if (flag.Subject == row.Subject && !WaitsFor(flag, row.Id, m_byId))
                    {
                        yield return flag;
                    }
                }
            }

            // Creates are found by the subject string that PendingWriteSubject.Folder builds for
            // the target folder, so a create row's Subject must be written the same way to be
            // found.
            if (PendingWriteFolders.WrittenInto(row.Payload) is { } folderId)
            {
                // Nothing can be written into a folder the queue has yet to create.
                foreach (PendingWriteRow create in m_creates[PendingWriteSubject.Folder(folderId)])
                {
                    yield return create;
                }
            }

            if (row.Payload.Kind == PendingWriteKind.FolderDelete)
            {
                // A folder delete waits out everything queued before it for its account.
                foreach (PendingWriteRow earlier in m_rows)
                {
                    // Rows are ordered by (Created, Id), so rows created at the same moment are
                    // split by id. The delete compares equal to itself and is never its own
                    // hold-back.
                    if (earlier.AccountId == row.AccountId
                        && (earlier.Created, earlier.Id).CompareTo((row.Created, row.Id)) < 0)
                    {
                        yield return earlier;
                    }
                }
            }
        }
    }
}
