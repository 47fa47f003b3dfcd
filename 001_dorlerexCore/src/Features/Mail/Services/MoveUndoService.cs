/*
 * Undoes a recent move in two routes. The write queue first tries to move every source back and
 * sorts out those whose move has already landed locally. Those are then handed to the put-back
 * step. The counts from both routes are merged into one sentence of text for the user.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Takes a move back again. Sources still queued go back through the write queue;
/// sources whose move has already landed locally are put back by <see cref="LandedMovePutBack"/>.
/// </summary>
public sealed class MoveUndoService
{
	private readonly MailQueueWriter m_writes;
	private readonly TakenBackMoves m_moves;
	private readonly LandedMovePutBack m_putBack;

	public MoveUndoService(
		MailQueueWriter writes,
		TakenBackMoves moves,
		LandedMovePutBack putBack)
	{
		m_writes = writes;
		m_moves = moves;
		m_putBack = putBack;
	}

	/// <summary>
	/// The trail of moves that were taken back.
	/// </summary>
	public TakenBackMoves Moves => m_moves;

	/// <summary>
	/// Takes the given recent move back and reports how many of its sources returned,
	/// how many did not and how many now sit in both accounts.
	/// </summary>
	public async Task<string> TakeBackAsync(
		RecentMove? move,
		CancellationToken cancellationToken = default)
	{
		if (move == null)
			return "Nichts zum Rückgängigmachen.";

		// Spend gates the whole undo, so a second call with the same move returns the
		// already-undone text before anything touches the queue.
		if (!move.Spend())
			return "Dieser Verschiebevorgang wurde bereits rückgängig gemacht.";

		MailMoveBackOutcome queued = await m_writes.MoveBackAsync(move.Sources, cancellationToken);
		int returned = queued.Queued.Count + queued.AlreadyBack;
		// Whatever was neither queued back, already back nor landed counts as left; for example,
		// 10 sources with 6 queued, 1 already back and 2 landed give returned 7 and left 1.
		int left = move.Sources.Count - returned - queued.Landed.Count;
		int inBothAccounts = 0;

		if (queued.Landed.Count > 0)
		{
			LandedPutBack landed = await m_putBack.PutBackAsync(
				queued.Landed,
				cancellationToken);

			// The put-back results are added on top of the queue's, so in the example above, if 1
			// landed source returns and 1 stays, the totals become returned 8 and left 2.
			returned += landed.Returned;
			left += landed.Left;
			inBothAccounts = landed.InBothAccounts;
		}

		return UndoWords.For(returned, left, inBothAccounts);
	}
}
