/*
 * Holds in memory the last twenty moves of the current run that can be taken back, newest first,
 * so the newest unspent one can be undone once. It also holds uploaded copies of moved placements
 * that a take-back may need. Remember adds a move at the front and trims the oldest beyond the
 * limit, dropping copies that no remaining move names. KeepCopy accepts a copy only for a
 * placement that a kept move names. Access to the list, the dictionary and the counter goes
 * through one lock.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// One message move that can be put back in the previous folder. IMAP has no ID that
/// survives a move, so putting it back moves the messages again.
/// </summary>
/// <param name="Id">The number of the move in this run only; a move before a restart has none.</param>
/// <param name="Sources">Where the moved messages came from, in the order given.</param>
public sealed record RecentMove(int Id, IReadOnlyList<MovedFrom> Sources)
{
	public bool IsSpent { get; private set; }

	/// <summary>
	/// Returns true only on the first call, so a caller that acts only on true acts on a move at
	/// most once.
	/// </summary>
	public bool Spend()
	{
		if (IsSpent)
		{
			return false;
		}

		IsSpent = true;
		return true;
	}
}

/// <summary>Keeps the moves the current run can put back, newest first — a backstop, not
/// an undo stack: each move is taken back once and is then spent.</summary>
/// <remarks>
/// Remembered once the move went through on the server, so a failure is not taken back.
/// </remarks>
public sealed class TakenBackMoves
{
	/// <summary>The number of moves kept per run.</summary>
	private const int Kept = 20;

	private readonly Lock m_lock = new();
	private readonly List<RecentMove> m_moves = [];
	private readonly Dictionary<int, UploadedCopy> m_copies = [];
	private int m_next;

	/// <summary>Keeps a freshly put-through move, or nothing when there is no way back.</summary>
	/// <param name="outcome">The result of the move that just went through.</param>
	/// <returns>
	/// The move kept; <see langword="null"/> when the move cannot be taken back.
	/// </returns>
	public RecentMove? Remember(MailMoveOutcome outcome)
	{
		// A move that cannot be taken back is not recorded and does not use up an Id.
		if (!outcome.CanBeTakenBack)
		{
			return null;
		}

		lock (m_lock)
		{
			// Ids start at 1 and grow for the whole run. Trimming never reuses them, so Find on a
			// trimmed Id returns null.
			var move = new RecentMove(++m_next, outcome.Sources);
			// Inserting at index 0 keeps newest first, which Newest relies on by taking the first
			// unspent entry.
			m_moves.Insert(0, move);

			if (m_moves.Count > Kept)
			{
				// For example, a twenty-first move leaves 21 entries, and RemoveRange(20, 1) drops
				// the oldest.
				m_moves.RemoveRange(Kept, m_moves.Count - Kept);
				// Copies are pruned only when trimming removes a move, because that is the only
				// place a placement can stop being named.
				DropUnnamedCopies();
			}

			return move;
		}
	}

	/// <summary>Keeps a placement's uploaded copy, so a take-back can give it back — but only
	/// while a remembered move still names the placement.</summary>
	public void KeepCopy(int placementId, UploadedCopy copy)
	{
		lock (m_lock)
		{
			// A copy for a placement that no kept move names is ignored without notice.
			if (m_moves.Any(move => Names(move, placementId)))
			{
				// A later copy for the same placement replaces the earlier one.
				m_copies[placementId] = copy;
			}
		}
	}

	/// <summary>An uploaded copy of a placement, if one is still held.</summary>
	public UploadedCopy? CopyOf(int placementId)
	{
		lock (m_lock)
		{
			return m_copies.TryGetValue(placementId, out var copy) ? copy : null;
		}
	}

	/// <summary>The newest move not spent yet, or <see langword="null"/> when there is none.</summary>
	public RecentMove? Newest()
	{
		lock (m_lock)
		{
			// Spent moves are skipped, so once the newest is taken back, the next call yields the
			// one before it.
			return m_moves.FirstOrDefault(move => !move.IsSpent);
		}
	}

	/// <summary>Looks a move up by its run-scoped number, whatever its state now is.</summary>
	public RecentMove? Find(int id)
	{
		lock (m_lock)
		{
			return m_moves.FirstOrDefault(move => move.Id == id);
		}
	}

	/// <summary>
	/// Once a placement is named by no move any more, its copy cannot be given back, so it
	/// is no longer held.
	/// </summary>
	private void DropUnnamedCopies()
	{
		// The keys are copied with ToList first, because a dictionary cannot be changed while it
		// is being enumerated.
		foreach (var placementId in m_copies.Keys
			.Where(placementId => !m_moves.Any(move => Names(move, placementId)))
			.ToList())
		{
			m_copies.Remove(placementId);
		}
	}

	private static bool Names(RecentMove move, int placementId)
	{
		return move.Sources.Any(source => source.PlacementId == placementId);
	}
}
