/*
 * Assigns each new message in a sync batch to a conversation thread, using the tokens the message
 * carries and the account's stored token-to-thread links. It loads the links for every token in
 * the batch and has ThreadGrouping.Plan group the batch. Plan also lists the existing threads each
 * group touches. Extra threads are merged into the first one, then members and new links are
 * pointed at that thread or at a freshly added thread. Nothing is saved here.
 */
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Decides, for one run of a fresh mail's candidates, into which thread each belongs —
/// the glue that carries discussions across runs and syncs.
/// </summary>
/// <remarks>
/// Add and save as a unit. Each candidate's <see cref="MailMessageEntity.Thread"/> or
/// thread id is already set afterwards, so the caller only has to save the context.
/// </remarks>
public static class ThreadAssembler
{
	/// <param name="batch">
	/// The fresh mails of one run in chronological order, each with its token set.
	/// </param>
	public static async Task AssignAsync(MailDbContext db, int accountId,
		IReadOnlyList<(MailMessageEntity Message, IReadOnlyList<string> Tokens)> batch,
		CancellationToken cancellationToken)
	{
		// An empty batch returns before any query runs.
		if (batch.Count == 0)
		{
			return;
		}

		// Ordinal distinct tokens keep the query's list free of repeats and match the ordinal
		// dictionaries below.
		var tokens = batch.SelectMany(entry => entry.Tokens).Distinct(StringComparer.Ordinal).ToList();

		var knownLinks = await db.MailThreadLinks
			.Where(l => l.AccountId == accountId && tokens.Contains(l.Token))
			.ToListAsync(cancellationToken);

		// The same links serve two purposes: one map tells which tokens already have a link, the
		// other is the token-to-thread map the planner reads.
		var linkByToken = knownLinks.ToDictionary(l => l.Token, StringComparer.Ordinal);
		var threadOfToken = knownLinks.ToDictionary(l => l.Token, l => l.ThreadId, StringComparer.Ordinal);

		var plan = ThreadGrouping.Plan(batch.Select(entry => entry.Tokens).ToList(), threadOfToken);

		// Merge the swallowed threads before the new messages are handed over, so none of
		// them lands in a thread the same call retires. The links are repointed too — one
		// link per token, so a message cannot reach a thread by it twice over.
		await MergeAsync(db, plan, cancellationToken);

		foreach (var group in plan)
		{
			// Zero stands for "no existing thread" and makes the group get a new thread below.
			var existingId = group.ExistingThreadIds.Count > 0 ? group.ExistingThreadIds[0] : 0;

			// A thread minted for the group is set by navigation, so the messages and links
			// get its key when the context is saved.
			MailThreadEntity? newThread = null;
			if (existingId == 0)
			{
				newThread = new MailThreadEntity { AccountId = accountId };
				db.MailThreads.Add(newThread);
			}

			// Members are indexes into batch, so each index picks the message at that position.
			foreach (var i in group.Members)
			{
				if (newThread is not null)
				{
					batch[i].Message.Thread = newThread;
				}
				else
				{
					// The first existing thread survives the merge, so the id still names
					// a thread that exists.
					batch[i].Message.ThreadId = existingId;
				}
			}

			foreach (var token in group.Tokens)
			{
				// Tokens that already have a link are skipped. Those links already point to a
				// thread, repointed by MergeAsync if theirs was swallowed, and adding another
				// would duplicate the token.
				if (linkByToken.ContainsKey(token))
				{
					continue;
				}

				var link = new MailThreadLinkEntity { AccountId = accountId, Token = token };
				if (newThread is not null)
				{
					link.Thread = newThread;
				}
				else
				{
					link.ThreadId = existingId;
				}

				db.MailThreadLinks.Add(link);
			}
		}
	}

	/// <summary>
	/// Hands the messages and the links of merged-away threads over to their survivors.
	/// </summary>
	/// <remarks>
	/// One link per token is the unique index on the table, so at most one path into a
	/// thread exists at a time. A thread that ends up empty is not retired here.
	/// </remarks>
	private static async Task MergeAsync(MailDbContext db, IReadOnlyList<ThreadGroup> plan,
		CancellationToken cancellationToken)
	{
		// Each swallowed thread id maps to the first existing id of its group. For example,
		// existing threads [7, 3, 9] give 3→7 and 9→7.
		var survivors = new Dictionary<int, int>();
		foreach (var group in plan)
		{
			foreach (var id in group.ExistingThreadIds.Skip(1))
			{
				survivors[id] = group.ExistingThreadIds[0];
			}
		}

		// With nothing to merge, no query is run.
		if (survivors.Count is 0)
		{
			return;
		}

		var swallowedIds = survivors.Keys.ToList();

		// One query at a time: a context does not run two at once.
		var swallowedMessages = await db.MailMessages.Where(m => swallowedIds.Contains(m.ThreadId)).ToListAsync(cancellationToken);
		foreach (var message in swallowedMessages)
		{
			// The changes are only tracked by the context, and the caller's save writes them along
			// with the new messages.
			message.ThreadId = survivors[message.ThreadId];
		}

		var swallowedLinks = await db.MailThreadLinks.Where(l => swallowedIds.Contains(l.ThreadId)).ToListAsync(cancellationToken);
		foreach (var link in swallowedLinks)
		{
			// Links follow their messages to the surviving thread, so a later sync still finds the
			// thread by those tokens.
			link.ThreadId = survivors[link.ThreadId];
		}
	}
}
