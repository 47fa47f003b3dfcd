/*
 * Returns moved messages to the folders they came from and reports how many returned, how many
 * were left and how many uploaded copies stayed in both accounts. It first waits for the pending
 * read back-queue to go idle. Then it reads which source folders still exist and fills in copies
 * the move log remembers. MoveUndoPlan groups the sources by folder and counts the lost ones. Each
 * group's placement ids are read on the pool and moved in one MailMoveService call, and a failing
 * group counts as left without stopping the rest. Copies of returned messages are taken back only
 * after every group has run.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Linq;

namespace dorlerex.Core.Features.Mail.Services;

/// <param name="Returned">Messages that are back in their own folder.</param>
/// <param name="Left">Messages that could not be put back.</param>
/// <param name="InBothAccounts">Uploaded copies that could not be taken back.</param>
/// <param name="Failure">The exception of a failed group, when some were returned.</param>
public sealed record LandedPutBack(int Returned, int Left, int InBothAccounts, Exception? Failure);

/// <summary>
/// Puts moved messages back where they came from: one grouped move per source folder,
/// run once the pending read back-queue is idle. Messages whose source folder no
/// longer exists are counted as left.
/// </summary>
public sealed class LandedMovePutBack(IDbContextFactory<MailDbContext> dbFactory, MailMoveService move, TakenBackMoves moves, PendingReadBacks readBacks, BackgroundWork background, ILogger<LandedMovePutBack> logger)
{
	/// <summary>
	/// Puts the sources back into their folders, one move per group, then takes back
	/// the uploaded copies of the messages that returned.
	/// </summary>
	/// <param name="sources">The sources the undo reached the bottom with.</param>
	/// <param name="cancellationToken">Cancels the wait and the moves.</param>
	public async Task<LandedPutBack> PutBackAsync(IReadOnlyList<MovedFrom> sources, CancellationToken cancellationToken = default)
	{
		// A null list throws before anything waits or reads the database.
		ArgumentNullException.ThrowIfNull(sources);

		// The read back-queue mutates the same rows; waiting for it keeps the two
		// from meeting in one move.
		await readBacks.WhenIdleAsync(cancellationToken);

		// The database reads run on the pool.
		var wanted = sources.Select(source => source.FromFolderId).Distinct().ToList();
		// The folder ids are made distinct before the query, and Track registers the pool task
		// with BackgroundWork before it is awaited. The resulting set is what the plan checks each
		// source's folder against.
		var alive = await background.Track(Task.Run(() => AliveFoldersOnPoolAsync(wanted, cancellationToken), cancellationToken));
		// A source without a known copy takes the one the session's move log remembers
		// for its placement.
		var sourcesWithCopies = sources.Select(source =>
			source.Copy is null && source.PlacementId is { } id && moves.CopyOf(id) is { } remembered
				? source with { Copy = remembered }
				: source).ToList();
		// The plan is built from the sources with their copies filled in, so a group can later
		// hand out the copies of the messages it returned.
		MoveUndo plan = MoveUndoPlan.For(sourcesWithCopies, alive);
		// Without a group to move, the plan's lost count is the whole answer.
		if (!plan.HasWork)
		{
			// Nothing to put back onto; report the loss.
			logger.LogWarning("Nothing to put back: {Lost} message(s) have no folder to return to", plan.Lost);
			return new LandedPutBack(Returned: 0, Left: plan.Lost, InBothAccounts: 0, Failure: null);
		}

		// Left starts at the plan's lost count and grows per group. For example, 2 lost plus a
		// group of 3 where the move returned 2 gives a left count of 3.
		int returned = 0, left = plan.Lost;
		// The copies are taken back only after the originals are back in place.
		List<UploadedCopy> copies = [];
		Exception? failure = null;
		// Groups run one after another, so a failure in one never keeps the next from being tried.
		foreach (UndoGroup group in plan.Groups)
		{
			try
			{
				IReadOnlyList<int> placements = await background.Track(
					Task.Run(() => PlacementsOfOnPoolAsync(group, cancellationToken), cancellationToken));
				// One move back into the group's own folder.
				MailMoveOutcome outcome = await move.MoveAsync(placements,
					new MailFolderTarget.Folder(group.FolderId), cancellationToken);
				returned += outcome.Moved;
				// Messages the move did not return are left.
				left += group.MessageIds.Count - outcome.Moved;
				// Only copies of the sources the move reports are gathered, so copies of messages
				// that stayed put are never taken back.
				copies.AddRange(group.CopiesOf(outcome.Sources));
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Putting {Count} message(s) back into folder {FolderId} failed", group.MessageIds.Count, group.FolderId);
				left += group.MessageIds.Count;
				// A later failure replaces an earlier one. It travels in the result instead of
				// being rethrown, so the groups that did return are still reported.
				failure = ex;
			}
		}
		// Runs after the loop even when some groups failed, over the copies gathered from the
		// moves that worked.
		int both = await LeftInBothAccountsAsync(copies, cancellationToken);
		return new LandedPutBack(returned, left, both, failure);
	}

	/// <summary>
	/// Takes the uploaded copies back, returning how many stay in both accounts;
	/// a failed take-back leaves them all and does not stop the answer.
	/// </summary>
	private async Task<int> LeftInBothAccountsAsync(IReadOnlyList<UploadedCopy> copies, CancellationToken cancellationToken)
	{
		if (copies.Count == 0) return 0;
		try
		{
			int taken = await move.TakeBackCopiesAsync(copies, cancellationToken);
			// Clamped at zero so a take-back reporting more than it was given cannot yield a
			// negative count; 5 copies with 3 taken gives 2.
			return Math.Max(0, copies.Count - taken);
		}
		catch (Exception ex)
		{
			logger.LogWarning(ex, "Taking {Count} uploaded copies back failed; they stay", copies.Count);
			// On failure every copy counts as staying in both accounts, and the exception is
			// logged, not thrown.
			return copies.Count;
		}
	}

	/// <summary>
	/// The wanted folders that still exist, read on the pool.
	/// </summary>
	private async Task<HashSet<int>> AliveFoldersOnPoolAsync(IReadOnlyList<int> wanted, CancellationToken cancellationToken)
	{
		await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
		// Ids with no folder row drop out here, which is how a source whose folder is gone ends up
		// lost in the plan.
		List<int> alive = await db.MailFolders.Where(folder => wanted.Contains(folder.Id)).Select(folder => folder.Id).ToListAsync(cancellationToken);
		logger.LogDebug("Found {Alive} of {Wanted} source folder(s) to put back into (pool thread {OnPool})",
			alive.Count, wanted.Count, Thread.CurrentThread.IsThreadPoolThread);
		return alive.ToHashSet();
	}

	/// <summary>
	/// The placement ids of the group's messages, read on the pool.
	/// </summary>
	private async Task<IReadOnlyList<int>> PlacementsOfOnPoolAsync(UndoGroup group, CancellationToken cancellationToken)
	{
		await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
		// Selects every placement row of the group's messages, matched by message id only.
		List<int> ids = await db.MailFolderMessages.Where(placement => group.MessageIds.Contains(placement.MessageId)).Select(placement => placement.Id).ToListAsync(cancellationToken);
		logger.LogDebug("Found {Count} placement(s) to put back into folder {FolderId} (pool thread {OnPool})",
			ids.Count, group.FolderId, Thread.CurrentThread.IsThreadPoolThread);
		return ids;
	}
}
