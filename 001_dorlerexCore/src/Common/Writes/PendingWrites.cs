/*
 * Keeps the queue of writes waiting for the server in a database table, with an in-memory cache of
 * row snapshots. Each public method checks its arguments on the caller's thread, then runs its
 * work on the thread pool through ChangeOnPoolAsync. That method serialises changes with a
 * semaphore, runs each in one transaction, updates the cache after commit and raises Changed.
 * Enqueueing follows recorded move landings to where the mail now sits, folds the write into the
 * waiting rows through PendingWriteMerge, and appends it with a dependency when nothing merged.
 * The sender takes rows up to Sending and reports each one as landed, to retry, or refused; a
 * landed move is remembered so later writes can follow the mail.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// The write queue: the list of the mailbox's writes not yet acknowledged by the server.
/// Every write is recorded here through one of the <c>Enqueue</c> methods, weighed
/// against the writes already queued on its subject, and leaves the list when it lands,
/// when the server refuses it, or when the user takes it back while it still waits.
/// Every change to the list runs in one transaction, one at a time, and is told
/// through <see cref="Changed" /> once it is committed.
/// </summary>
public sealed class PendingWrites
{
	/// <summary>
	/// Each change and the one cache load open their own context from this factory, so no context
	/// outlives a single call.
	/// </summary>
	private readonly IDbContextFactory<MailDbContext> m_dbFactory;
	/// <summary>
	/// Every task started on the pool, including the cache load, passes through Track before it is
	/// returned or stored.
	/// </summary>
	private readonly BackgroundWork m_background;
	/// <summary>
	/// Source of the Created stamp on new rows and of the instant ResumeAsync compares held send
	/// times with.
	/// </summary>
	private readonly TimeProvider m_clock;
	private readonly ILogger<PendingWrites> m_logger;

	/// <summary>
	/// The queued rows by Id, read from the database once and from then on kept
	/// by the queue's own changes - read and written under <see cref="m_lock" />.
	/// </summary>
	private Task<Dictionary<long, PendingWriteRow>>? m_loading;

	/// <summary>
	/// Lets one change run at a time across awaits. ChangeOnPoolAsync holds it around the whole
	/// transaction, the cache update, the committed callback and the Changed event. For that reason
	/// m_landings, which is read during a change and written in its committed callback, needs no
	/// lock of its own.
	/// </summary>
	private readonly SemaphoreSlim m_writes = new(1, 1);
	/// <summary>
	/// Guards m_loading and the cached dictionary during the short synchronous moments they are
	/// read or updated. It is never held across an await, which is why the semaphore above does the
	/// long serialising.
	/// </summary>
	private readonly Lock m_lock = new();

	/// <summary>
	/// Where the mail of a landed move stands now, by the subject the move was queued on:
	/// recorded once the landing is committed, and dropped when the mail stayed where it was.
	/// </summary>
	private readonly Dictionary<string, MoveLanding> m_landings = new(StringComparer.Ordinal);

	/// <summary>
	/// Only stores its services: nothing is read from the database until the first snapshot or
	/// change asks for the rows.
	/// </summary>
	public PendingWrites(
		IDbContextFactory<MailDbContext> dbFactory,
		BackgroundWork background,
		TimeProvider clock,
		ILogger<PendingWrites> logger)
	{
		m_dbFactory = dbFactory;
		m_background = background;
		m_clock = clock;
		m_logger = logger;
	}

	/// <summary>
	/// Raised once for a batch the queue changed, off any thread, after the change
	/// has been written to the database.
	/// </summary>
	public event Action<PendingWriteUpdate>? Changed;

	/// <summary>
	/// Records a write for the account, weighed against the writes already queued
	/// on its subject. A flag write must name a placement; a send is queued through
	/// <see cref="EnqueueSendAsync" />.
	/// </summary>
	public Task<PendingWriteEnqueueOutcome> EnqueueAsync(
		int accountId,
		string subject,
		IPendingWritePayload payload,
		bool takesBack = false,
		CancellationToken cancellationToken = default)
	{
		// Arguments are checked here on the caller's thread, so a bad call throws at once instead
		// of faulting the returned task.
		ArgumentNullException.ThrowIfNull(subject);
		ArgumentNullException.ThrowIfNull(payload);
		// A flag write names the placement whose flags it changes.
		if (payload is FlagWrite && !PendingWriteSubject.TryReadPlacement(subject, out _))
			throw new ArgumentException($"A flag write on {subject}, which names no placement.", nameof(subject));
		// A send is queued on its draft's key through EnqueueSendAsync.
		if (payload is SendWrite)
			throw new ArgumentException($"A send on {subject} is queued through {nameof(EnqueueSendAsync)}.",
				nameof(payload));
		// The work runs on the pool, and a token that is already cancelled makes Task.Run return a
		// cancelled task without starting it. heldUntil is null because only a send carries a send
		// time.
		return m_background.Track(Task.Run(
			() => EnqueueOnPoolAsync(accountId, subject, payload, takesBack, null, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Records a send of a draft on the draft's key: due now for <c>null</c>,
	/// otherwise held until <paramref name="heldUntil" />.
	/// </summary>
	public Task<PendingWriteEnqueueOutcome> EnqueueSendAsync(
		int accountId,
		SendWrite send,
		DateTimeOffset? heldUntil,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(send);
		// The subject is built from the draft id, so every send of one draft shares a key and is
		// folded against the others.
		var subject = PendingWriteSubject.Draft(send.DraftId);
		return m_background.Track(Task.Run(
			() => EnqueueOnPoolAsync(accountId, subject, send, false, heldUntil, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Records a create folder: the folder row - new, with no id of its own - is
	/// saved in the same transaction as the row carrying the write, which is
	/// queued on the folder's key.
	/// </summary>
	public Task<PendingWriteEnqueueOutcome> EnqueueFolderCreateAsync(
		int accountId,
		MailFolderEntity folder,
		FolderCreateWrite write,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(folder);
		ArgumentNullException.ThrowIfNull(write);
		// An Id of 0 marks a folder row that is not yet saved; the database assigns its Id inside
		// the transaction. The folder must also belong to the account the create is queued for.
		if (folder.Id != 0 || folder.AccountId != accountId)
			throw new ArgumentException(
				$"Folder row {folder.Id} of account {folder.AccountId} is no new row of account" +
				$" {accountId}.", nameof(folder));
		return m_background.Track(Task.Run(
			() => EnqueueFolderCreateOnPoolAsync(accountId, folder, write, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Takes the write back if it has not been taken up for sending: removes its row
	/// and tells the caller whether it was still queued.
	/// </summary>
	public Task<bool> TakeBackAsync(long id, CancellationToken cancellationToken = default)
	{
		// Whether the row is removed is decided inside the transaction, so a row the sender takes
		// up just before this runs is left alone.
		return m_background.Track(Task.Run(() => TakeBackOnPoolAsync(id, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Takes back the sends queued on the draft's key, unless one of them is already
	/// being sent, and tells the caller what it found.
	/// </summary>
	public Task<SendTakeBackOutcome> TakeBackSendAsync(Guid draftId, CancellationToken cancellationToken = default)
	{
		return m_background.Track(Task.Run(() => TakeBackSendOnPoolAsync(draftId, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// The rows in their queued order in a consistent view of the cache:
	/// the rows are read from the database the first time anything asks,
	/// and from then on the queue's own changes are what keeps them.
	/// </summary>
	public async Task<IReadOnlyList<PendingWriteRow>> SnapshotAsync(CancellationToken cancellationToken = default)
	{
		// The first caller starts the read from the database; later callers await the same task.
		var rows = await LoadedAsync(cancellationToken);

		// The copy is made under the lock because ChangeOnPoolAsync removes and replaces entries
		// of the same dictionary under it after every commit.
		using (m_lock.EnterScope())
		{
			var snapshot = new List<PendingWriteRow>();

			// The order is by Id alone. A row whose payload a merge rewrote keeps its old Id and
			// so keeps its place.
			snapshot.AddRange(rows.Values.OrderBy(row => row.Id));

			return snapshot.AsReadOnly();
		}
	}

	/// <summary>
	/// Returns the rows a previous run of the sender took up and left sending
	/// to waiting.
	/// </summary>
	public Task<int> ReturnSendingAsync(CancellationToken cancellationToken = default)
	{
		return m_background.Track(Task.Run(() => ReturnSendingOnPoolAsync(cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Takes the row up for a sending attempt - to state
	/// <see cref="PendingWriteState.Sending" /> - if it still waits: gone
	/// or taken up is told by <c>null</c>.
	/// </summary>
	public Task<PendingWriteRow?> TakeUpAsync(long id, CancellationToken cancellationToken = default)
	{
		return m_background.Track(Task.Run(() => TakeUpOnPoolAsync(id, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Removes the landed write's row and lets the rows waiting behind it follow the
	/// mail to <paramref name="standsAt" />, or leave with it when that is <c>null</c>,
	/// in one transaction. Returns the other rows removed.
	/// </summary>
	public Task<IReadOnlyList<PendingWriteRow>> RemoveLandedAsync(
		long id,
		LandedSubject? standsAt,
		CancellationToken cancellationToken = default)
	{
		return m_background.Track(Task.Run(() => RemoveLandedOnPoolAsync(id, standsAt, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Puts the row being sent back to waiting, to be taken up for sending at
	/// <paramref name="nextAttempt" />, and counts the attempt.
	/// Reports whether the row was still being sent.
	/// </summary>
	public Task<bool> RetryLaterAsync(
		long id,
		DateTimeOffset nextAttempt,
		string error,
		CancellationToken cancellationToken = default)
	{
		// error is stored as the row's LastError, so a null is refused here rather than on the
		// pool.
		ArgumentNullException.ThrowIfNull(error);
		return m_background.Track(Task.Run(
			() => RetryLaterOnPoolAsync(id, nextAttempt, error, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Removes the refused row, if it is still being sent, together with the rows
	/// that leave with it, in one transaction. Returns the removed rows, the refused
	/// one first.
	/// </summary>
	public Task<IReadOnlyList<PendingWriteRow>> TakeBackRefusedAsync(
		long id,
		CancellationToken cancellationToken = default)
	{
		return m_background.Track(Task.Run(() => TakeBackRefusedOnPoolAsync(id, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Holds the given rows - waiting, held or being sent - until a sign-in,
	/// in one transaction. Returns how many rows were held.
	/// </summary>
	public Task<int> HoldForSignInAsync(IReadOnlyList<long> ids, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(ids);
		return m_background.Track(Task.Run(
			() => HoldForSignInOnPoolAsync(ids, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Brings the account's rows held for a sign-in, and its waiting rows with a retry
	/// time, back as due now, in one transaction: a send never attempted whose send time
	/// is still ahead is held until then again. Returns how many rows changed.
	/// </summary>
	public Task<int> ResumeAsync(int accountId, CancellationToken cancellationToken = default)
	{
		return m_background.Track(Task.Run(() => ResumeOnPoolAsync(accountId, cancellationToken), cancellationToken));
	}

	private async Task<PendingWriteEnqueueOutcome> EnqueueOnPoolAsync(
		int accountId, string subject, IPendingWritePayload incoming, bool takesBack, DateTimeOffset? heldUntil,
		CancellationToken cancellationToken)
	{
		// The account and subject the new write is queued on, read in the transaction.
		LandedSubject? queuedOn = null;
		// Filled inside the transaction, but its Id is read only after the change returns, because
		// a newly added row gets its Id only when the change is saved.
		PendingWriteEntity? landedCarrier = null;

		// The write and every other row the outcome removed or changed
		// in one transaction, so no run of the program shows one but not
		// the others.
		var change = await ChangeOnPoolAsync(async (db, token) =>
		{
			// m_landings is read under the same semaphore that Record writes it under, so the
			// chain of landings cannot change partway through the walk.
			queuedOn = await QueuedOnAsync(db, accountId, subject, incoming, takesBack, token);

			if (queuedOn is null)
				// The write takes back a move that has already landed: nothing is queued.
				return;

			// The fold runs on the subject resolved above, which may be a placement of another
			// account; the account travels with it.
			landedCarrier = await FoldOnPoolAsync(db, queuedOn.AccountId, queuedOn.Subject, incoming, token);
			// The row carrying a send takes its send time: due now, or held until then.
			if (landedCarrier is not null && incoming is SendWrite)
				ScheduleSend(landedCarrier, heldUntil);
		}, cancellationToken);

		// Nothing was written in this case, so Changed was not raised; the caller only learns that
		// the move already landed.
		if (queuedOn is null)
		{
			m_logger.LogInformation(
				"Answered {Kind} on {Subject} as landed: its move has landed (pool thread {OnPool})",
				incoming.Kind, subject, Thread.CurrentThread.IsThreadPoolThread);
			return new PendingWriteEnqueueOutcome.MoveLanded();
		}

		var carrierId = landedCarrier?.Id;
		m_logger.LogInformation(
			"Queued {Kind} on {Subject}: row {RowId} on {QueuedOn}, {Removed} row(s) removed (pool thread {OnPool})",
			incoming.Kind, subject, carrierId, queuedOn.Subject, change.Removed.Count,
			Thread.CurrentThread.IsThreadPoolThread);
		// A null carrier means the fold cancelled the queued write or left nothing to send, for
		// example a flag write that AppendedPayload reduced to nothing.
		return carrierId is { } id
			? new PendingWriteEnqueueOutcome.Carried(id)
			: new PendingWriteEnqueueOutcome.NoWrite();
	}

	/// <summary>
	/// Saves the folder row and queues its create in the same transaction:
	/// when either fails, neither stays.
	/// </summary>
	private async Task<PendingWriteEnqueueOutcome> EnqueueFolderCreateOnPoolAsync(
		int accountId, MailFolderEntity folder, FolderCreateWrite write, CancellationToken cancellationToken)
	{
		// The folder is saved inside the transaction to get its Id, and then the write row is
		// added. ChangeOnPoolAsync saves that row and commits both, so a failure at either step
		// rolls the folder back too. Only PendingWriteEntity entries count as the change's rows,
		// so Written holds exactly the new row.
		var created = (await ChangeOnPoolAsync(async (db, token) =>
		{
			db.MailFolders.Add(folder);
			// This first save assigns folder.Id, which the subject below needs; nothing is
			// committed yet.
			await db.SaveChangesAsync(token);

			// The folder row's Id, known once it is saved, is the key the create is queued on.
			db.PendingWrites.Add(new PendingWriteEntity
			{
				AccountId = accountId,
				Kind = write.Kind,
				Subject = PendingWriteSubject.Folder(folder.Id),
				Payload = PendingWritePayloadJson.Write(write),
				Created = m_clock.GetUtcNow(),
				State = PendingWriteState.Waiting
			});
		}, cancellationToken)).Written.Single();

		m_logger.LogInformation(
			"Queued {Kind} of folder {FolderId} at {ServerId}: row {RowId} (pool thread {OnPool})",
			write.Kind, folder.Id, folder.ServerId, created.Id, Thread.CurrentThread.IsThreadPoolThread);
		return new PendingWriteEnqueueOutcome.Carried(created.Id);
	}

	/// <summary>
	/// The account and subject a write made on <paramref name="subject" /> of
	/// <paramref name="accountId" /> is queued on: its own, unless a landed move took
	/// the mail further and nothing is queued on the subject any more.
	/// <c>null</c> when the write takes back the move that landed the subject itself.
	/// </summary>
	private async Task<LandedSubject?> QueuedOnAsync(
		MailDbContext db, int accountId, string subject, IPendingWritePayload incoming, bool takesBack,
		CancellationToken cancellationToken)
	{
		// Example: a move landed P1's mail at P2 and another landed P2's mail at P3, and nothing
		// is queued on P1 or P2. A write on P1 is then queued on P3.
		var at = new LandedSubject(accountId, subject);
		// Stops a loop of landings. If P3 had landed back at P1, the walk ends at P1 when it meets
		// that subject again.
		var followed = new HashSet<string>(StringComparer.Ordinal);

		// Ends where no landing is recorded, where a landing was already followed,
		// or where something is still queued on the subject.
		while (m_landings.TryGetValue(at.Subject, out var landing) && followed.Add(at.Subject))
		{
			var current = at.Subject;

			// Any row on the subject, of any account or state, keeps the write here to be folded
			// against that row instead of following the mail.
			if (await db.PendingWrites.AnyAsync(row => row.Subject == current, cancellationToken))
				break;

			// Taking back the move that landed the subject itself.
			if (followed.Count == 1 && takesBack && landing.TakenBackBy(incoming))
				return null;

			// A take-back is recognised only on the first hop, where followed holds just the
			// starting subject; later hops only carry the write to where the mail stands.
			at = landing.StandsAt;
		}

		// A subject with no recorded landing comes back unchanged, with the account it was given.
		return at;
	}

	/// <summary>
	/// Weighs the incoming write against the writes waiting on its key: the writes
	/// an answer merged are changed or removed, a create row an answer cancels takes
	/// its folder back with it, and a write no answer merged is appended behind the
	/// queue. Returns the row carrying the write, or <c>null</c> when nothing is to be sent.
	/// </summary>
	private async Task<PendingWriteEntity?> FoldOnPoolAsync(
		MailDbContext db, int accountId, string subject, IPendingWritePayload incoming,
		CancellationToken cancellationToken)
	{
		// A send weighs the waiting and held writes on its draft's key of any account;
		// any other write the account's waiting writes on its key. Newest first.
		var waiting = await db.PendingWrites
			.Where(row => incoming is SendWrite
				? row.Subject == subject &&
				  (row.State == PendingWriteState.Waiting || row.State == PendingWriteState.Held)
				: row.AccountId == accountId &&
				  row.Subject == subject &&
				  row.State == PendingWriteState.Waiting)
			.OrderByDescending(row => row.Created)
			.ThenByDescending(row => row.Id)
			.ToListAsync(cancellationToken);

		// The flags the placement holds now, or null when the placement is gone.
		var storedFlags = incoming is FlagWrite
			? await StoredFlagsAsync(db, subject, cancellationToken)
			: null;

		// Example: the waiting rows are R3, R2, R1, newest first, and the incoming write is a flag
		// write. If R3 answers Append it is skipped, and R2's answer ends the search, since a flag
		// write answers only one row.
		var answers = FoldAll(waiting, incoming, storedFlags);

		// A create row an answer cancels is taken back with its folder and
		// what is queued on it.
		var taken = answers
			.Where(answer => answer.Outcome is PendingWriteMergeOutcome.Cancel && answer.Write.Kind == PendingWriteKind.FolderCreate)
			.Select(answer => answer.Write)
			.FirstOrDefault();

		// Answers run newest first, so the last Replace is the oldest replaced row; it keeps its
		// Id and its place and carries the merged payload. With no Replace the default tuple gives
		// a null Write.
		var carrier = answers.LastOrDefault(answer => answer.Outcome is PendingWriteMergeOutcome.Replace).Write;

		// Every other answered row is removed, whatever its outcome. This includes a cancelled
		// create row, which TakeBackCreateAsync below also clears along with its folder.
		foreach (var (write, outcome) in answers)
		{
			if (write == carrier && outcome is PendingWriteMergeOutcome.Replace change)
			{
				// A send gathered from another account's row now belongs to the account the send
				// was made on.
				write.AccountId = accountId;
				write.Kind = change.Payload.Kind;
				write.Payload = PendingWritePayloadJson.Write(change.Payload);
				continue;
			}

			db.PendingWrites.Remove(write);
		}

		if (taken is not null)
			await TakeBackCreateAsync(db, taken, cancellationToken);

		// A write no answer merged is appended behind the queue, waiting on the
		// row it must follow.
		var appended = answers.Count == 0 ? AppendedPayload(incoming, storedFlags) : null;
		// A write is appended only when no answer came. In that case nothing was removed earlier
		// in this transaction, so the database query in WaitedForAsync sees the rows as they
		// stand. When answers are empty carrier is null too, so returning it here returns nothing
		// to send.
		if (appended is null)
			return carrier;

		var dependsOn = await WaitedForAsync(db, accountId, subject, appended, cancellationToken);
		// The new row waits with no retry time; its Id is assigned when ChangeOnPoolAsync saves
		// it.
		var queued = new PendingWriteEntity
		{
			AccountId = accountId,
			Kind = appended.Kind,
			Subject = subject,
			Payload = PendingWritePayloadJson.Write(appended),
			Created = m_clock.GetUtcNow(),
			State = PendingWriteState.Waiting,
			DependsOn = dependsOn
		};

		db.PendingWrites.Add(queued);
		return queued;
	}

	/// <returns>
	/// Whether there was a write still waiting or held to take back.
	/// </returns>
	private async Task<bool> TakeBackOnPoolAsync(long id, CancellationToken cancellationToken)
	{
		var change = await ChangeOnPoolAsync(async (db, token) =>
		{
			// Only the row itself, while it still waits or is held: a row being
			// sent is the sender's.
			var rows = db.PendingWrites;

			// The id and the state are tested in one query inside the transaction, so a row
			// already Sending or AwaitingSignIn matches nothing and stays.
			var remove = await db.PendingWrites
				.Where(row => row.Id == id && (row.State == PendingWriteState.Waiting || row.State == PendingWriteState.Held))
				.ToListAsync(token);

			rows.RemoveRange(remove);
		}, cancellationToken);

		// An empty removed list tells the caller that the write had been taken up or was already
		// gone.
		if (change.Removed.Count == 0)
		{
			m_logger.LogInformation("Left row {RowId}: gone or taken up (pool thread {OnPool})", id, Thread.CurrentThread.IsThreadPoolThread);
			return false;
		}

		m_logger.LogInformation(
			"Took back row {RowId} on {Subject} (pool thread {OnPool})", id, change.Removed[0].Subject, Thread.CurrentThread.IsThreadPoolThread);
		return true;
	}

	/// <summary>
	/// Takes back every send queued on the draft's key, unless one of them is
	/// already being sent: then all of them are left to the sender.
	/// </summary>
	private async Task<SendTakeBackOutcome> TakeBackSendOnPoolAsync(Guid draftId, CancellationToken cancellationToken)
	{
		var subject = PendingWriteSubject.Draft(draftId);
		var beingSent = false;

		var change = await ChangeOnPoolAsync(async (db, token) =>
		{
			// All sends on the key are read together, of any account and any state. Rows
			// AwaitingSignIn do not count as being sent and are removed with the rest.
			var rows = await db.PendingWrites.Where(row => row.Subject == subject && row.Kind == PendingWriteKind.Send).ToListAsync(token);
			beingSent = rows.Any(row => row.State == PendingWriteState.Sending);
			if (!beingSent)
				db.PendingWrites.RemoveRange(rows);
		}, cancellationToken);

		// Example: one Held row and one Sending row give BeingSent with nothing removed; one Held
		// row alone gives TakenBack; no rows at all give NoSend.
		var outcome = beingSent
			? SendTakeBackOutcome.BeingSent
			: change.Removed.Count > 0 ? SendTakeBackOutcome.TakenBack : SendTakeBackOutcome.NoSend;

		m_logger.LogInformation(
			"Send of draft {DraftId}: {Outcome} (pool thread {OnPool})",
			draftId, outcome, Thread.CurrentThread.IsThreadPoolThread);
		return outcome;
	}

	/// <summary>
	/// Puts the rows of a previous run of the program that were taken up
	/// for sending and left sending back to waiting.
	/// </summary>
	private async Task<int> ReturnSendingOnPoolAsync(CancellationToken cancellationToken)
	{
		var change = await ChangeOnPoolAsync(async (db, token) =>
		{
			// Every Sending row in the table is reset, whichever run took it up; Attempts and
			// NextAttempt are left as they were.
			var sending = await db.PendingWrites
				.Where(row => row.State == PendingWriteState.Sending)
				.ToListAsync(token);

			foreach (var row in sending)
				row.State = PendingWriteState.Waiting;
		}, cancellationToken);

		m_logger.LogInformation(
			"Returned {Count} row(s) left sending to waiting (pool thread {OnPool})",
			change.Written.Count, Thread.CurrentThread.IsThreadPoolThread);
		// Every row read was modified, so the written count is the number of rows returned to
		// waiting.
		return change.Written.Count;
	}

	/// <returns>
	/// The row taken up to send, or <c>null</c> when it was gone or
	/// already taken up.
	/// </returns>
	private async Task<PendingWriteRow?> TakeUpOnPoolAsync(long id, CancellationToken cancellationToken)
	{
		var change = await ChangeOnPoolAsync(async (db, token) =>
		{
			// Only the state is tested: a NextAttempt still ahead, or a DependsOn row, does not
			// stop the take-up here.
			var row = await db.PendingWrites
				.FirstOrDefaultAsync(row => row.Id == id && (row.State == PendingWriteState.Waiting || row.State == PendingWriteState.Held), token);
			if (row is not null)
				row.State = PendingWriteState.Sending;
		}, cancellationToken);

		m_logger.LogDebug(
			"Took up row {RowId}: {TakenUp} (pool thread {OnPool})",
			id, change.Written.Count > 0, Thread.CurrentThread.IsThreadPoolThread);
		// At most one row can match the id, so the first written row is the one taken up, with its
		// state as saved.
		return change.Written.Count > 0 ? change.Written[0] : null;
	}

	/// <summary>
	/// Removes the landed write's row. The move undos waiting on it are freed; the
	/// other rows behind it follow the mail to <paramref name="standsAt" />, or are
	/// removed when it is <c>null</c>. Where a landed move left the mail is recorded
	/// once the change is committed.
	/// </summary>
	private async Task<IReadOnlyList<PendingWriteRow>> RemoveLandedOnPoolAsync(
		long id, LandedSubject? standsAt, CancellationToken cancellationToken)
	{
		// Both values are set inside the transaction and read by the committed callback. So
		// m_landings changes only after the landing is committed, and never if the transaction
		// fails.
		var deleted = (string?)null;

		// Where the landed move left the mail, as read in the transaction.
		var landing = (MoveLanding?)null;

		var change = await ChangeOnPoolAsync(async (db, token) =>
		{
			// The landed row is looked up in any state.
			var landed = await db.PendingWrites.FirstOrDefaultAsync(row => row.Id == id, token);

			if (landed is null)
				return;

			// Every row that waits on another, so the rows behind the landed one can be found.
			var waiting = await db.PendingWrites.Where(row => row.DependsOn != null).ToListAsync(token);

			db.PendingWrites.Remove(landed);
			Follow(landed, waiting, standsAt, db);
			(deleted, landing) = LandingOf(landed, standsAt);
		}, cancellationToken, () => Record(deleted, landing));

		// This is false when the row was already gone; the list below is then empty, because the
		// change returned before touching anything.
		var done = change.Removed.Any(row => row.Id == id);

		// The landed row itself is left out, so the result lists only the rows removed along with
		// it, ordered by Id.
		var removed = change.Removed
			.Where(row => row.Id != id)
			.OrderBy(row => row.Id)
			.ToList();

		m_logger.LogInformation(
			"Removed landed row {RowId}: {Removed}, {Followed} row(s) following it, {TakenBack} taken back (pool thread {OnPool})",
			id, done, change.Written.Count, removed.Count, Thread.CurrentThread.IsThreadPoolThread);
		return removed;
	}

	/// <summary>
	/// Puts the write's row back to waiting when the server did not take the
	/// write this time: held off until the next attempt, with the attempt counted.
	/// </summary>
	private async Task<bool> RetryLaterOnPoolAsync(long id, DateTimeOffset nextAttempt, string error,
		CancellationToken cancellationToken)
	{
		var change = await ChangeOnPoolAsync(async (db, token) =>
		{
			// Only an attempt still open goes back and is counted.
			var row = await db.PendingWrites
				.FirstOrDefaultAsync(row => row.Id == id && row.State == PendingWriteState.Sending, token);

			// A row that was taken back or held for a sign-in meanwhile is no longer Sending and
			// stays as it is.
			if (row is not null)
			{
				row.State = PendingWriteState.Waiting;
				// Attempts counts failed tries; ResumeAsync keeps a send's time only while this
				// count is still 0.
				row.Attempts++;
				row.NextAttempt = nextAttempt;
				row.LastError = error;
			}
		}, cancellationToken);

		m_logger.LogInformation("Row {RowId} waits until {NextAttempt}: {Returned} (pool thread {OnPool})",
			id, nextAttempt, change.Written.Count > 0, Thread.CurrentThread.IsThreadPoolThread);
		return change.Written.Count > 0;
	}

	/// <summary>
	/// Removes a refused row still being sent: a create row with its folder and what
	/// is queued on it; a write on a placement with the move undos waiting on it,
	/// loosening the rows behind them; any other write with every row of its account
	/// queued behind it. Returns the removed rows, the refused one first.
	/// </summary>
	private async Task<IReadOnlyList<PendingWriteRow>> TakeBackRefusedOnPoolAsync(long id, CancellationToken cancellationToken)
	{
		var change = await ChangeOnPoolAsync(async (db, token) =>
		{
			// Only a row still being sent is removed.
			var refused = await db.PendingWrites
				.FirstOrDefaultAsync(row => row.Id == id && row.State == PendingWriteState.Sending, token);

			if (refused is null)
				return;

			// A create row goes with its folder and whatever PendingWriteFolders ties to it; the
			// account's dependency chains are not walked here.
			if (refused.Kind == PendingWriteKind.FolderCreate)
			{
				await TakeBackCreateAsync(db, refused, token);
				return;
			}

			// Dependencies are followed only among rows of the refused row's account.
			var account = await db.PendingWrites
				.Where(row => row.AccountId == refused.AccountId)
				.ToListAsync(token);

			if (PendingWriteSubject.TryReadPlacement(refused.Subject, out var placementId))
			{
				// A write on a placement takes the move undos waiting on it along;
				// the rows behind those stop waiting.
				var waiting = account
					.Where(row => row.DependsOn == refused.Id && row.Kind == PendingWriteKind.MoveUndo)
					.Prepend(refused)
					.ToList();

				var goneIds = waiting.Select(row => row.Id).ToHashSet();

				db.PendingWrites.RemoveRange(waiting);

				foreach (var dependant in account.Where(row =>
					         !goneIds.Contains(row.Id) && row.DependsOn is { } dependsOn && goneIds.Contains(dependsOn)))
				{
					dependant.DependsOn = null;
				}

				return;
			}

			// Any other write takes every row queued behind it along.
			db.PendingWrites.RemoveRange(WithDependants(refused, account));
		}, cancellationToken);

		// The number of dependants is clamped at 0 for the case where nothing was removed.
		m_logger.LogInformation(
			"Took back refused row {RowId} with {Dependants} dependant(s), {Released} released (pool thread {OnPool})",
			id, Math.Max(0, change.Removed.Count - 1), change.Written.Count, Thread.CurrentThread.IsThreadPoolThread);
		// Ordering by isGiven puts the refused row first, since false sorts before true, and the
		// rest follow by Id.
		var removed = new List<PendingWriteRow>();
		removed.AddRange(
			from row in change.Removed
			let isGiven = row.Id != id
			orderby isGiven, row.Id
			select row);
		return removed.AsReadOnly();
	}

	private async Task<int> HoldForSignInOnPoolAsync(IReadOnlyList<long> ids, CancellationToken cancellationToken)
	{
		var wanted = ids.ToList();

		var change = await ChangeOnPoolAsync(async (db, token) =>
		{
			// Duplicate or unknown ids match nothing extra. Rows already AwaitingSignIn are not
			// matched or counted again. NextAttempt is kept, so ResumeAsync can tell whether a
			// held send's time is still ahead.
			var held = await db.PendingWrites
				.Where(row => wanted.Contains(row.Id) &&
				              (row.State == PendingWriteState.Waiting ||
				               row.State == PendingWriteState.Held ||
				               row.State == PendingWriteState.Sending))
				.ToListAsync(token);

			foreach (var row in held)
				row.State = PendingWriteState.AwaitingSignIn;
		}, cancellationToken);

		m_logger.LogInformation(
			"{Count} row(s) wait for a sign-in (pool thread {OnPool})",
			change.Written.Count, Thread.CurrentThread.IsThreadPoolThread);
		return change.Written.Count;
	}

	private async Task<int> ResumeOnPoolAsync(int accountId, CancellationToken cancellationToken)
	{
		// now is read once, before waiting for the semaphore, and every row is compared with that
		// same instant.
		var now = m_clock.GetUtcNow();

		var change = await ChangeOnPoolAsync(async (db, token) =>
		{
			var rows = await db.PendingWrites
				.Where(row => row.AccountId == accountId &&
				              (row.State == PendingWriteState.AwaitingSignIn ||
				               (row.State == PendingWriteState.Waiting && row.NextAttempt != null)))
				.ToListAsync(token);

			foreach (var row in rows)
			{
				// A send never attempted keeps its send time while it is still ahead.
				var stillHeld = row.State == PendingWriteState.AwaitingSignIn &&
				                row.Kind == PendingWriteKind.Send &&
				                row.Attempts == 0 &&
				                row.NextAttempt > now;

				// Example: a send set for 18:00, never attempted and held for a sign-in, goes back
				// to Held with 18:00 kept when resumed at 17:00. Resumed at 19:00, or after a
				// failed attempt, it becomes Waiting with NextAttempt cleared. A null NextAttempt
				// compares false, so such a row never stays held.
				row.State = stillHeld ? PendingWriteState.Held : PendingWriteState.Waiting;
				row.NextAttempt = stillHeld ? row.NextAttempt : null;
			}
		}, cancellationToken);

		m_logger.LogInformation(
			"Account {AccountId} reached: {Count} row(s) due at once (pool thread {OnPool})",
			accountId, change.Written.Count, Thread.CurrentThread.IsThreadPoolThread);
		return change.Written.Count;
	}

	/// <summary>
	/// Runs a change of the queue in one transaction, one change at a time: the cache
	/// takes the written and removed rows once it is committed, then
	/// <paramref name="committed" /> runs and <see cref="Changed" /> is raised for the
	/// subjects whose rows came, went or changed what they do.
	/// </summary>
	private async Task<RowChangeResult> ChangeOnPoolAsync(
		Func<MailDbContext, CancellationToken, Task> change,
		CancellationToken cancellationToken,
		Action? committed = null)
	{
		// The cache is loaded before the semaphore is taken, so every committed change has a
		// dictionary to apply itself to.
		var rows = await LoadedAsync(cancellationToken);

		// The wait is outside the try, so a cancelled wait never releases a slot it did not take.
		await m_writes.WaitAsync(cancellationToken);
		try
		{
			await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
			// Disposing the transaction without a commit rolls it back. An exception from change
			// or from saving therefore leaves the table, the cache and Changed untouched.
			await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

			await change(db, cancellationToken);

			// Only PendingWriteEntity entries count; folder rows saved in the same change are not
			// reported.
			var touched = db.ChangeTracker.Entries<PendingWriteEntity>()
				.Where(entry => entry.State is EntityState.Deleted or EntityState.Modified or EntityState.Added)
				.ToList();

			// The removed rows and the change flags below are read before SaveChangesAsync. Saving
			// detaches deleted entries and accepts modified values, and after that neither the
			// state nor IsModified is available.
			var removed = touched
				.Where(entry => entry.State == EntityState.Deleted)
				.Select(entry => RowOf(entry.Entity))
				.ToList();

			var kept = touched
				.Where(entry => entry.State != EntityState.Deleted)
				.Select(entry => entry.Entity)
				.ToList();

			// A row is shown changed when it comes or goes, when what it does or where
			// it is queued changes, or when a send's state changes.
			var visible = touched
				.Where(entry => entry.State is EntityState.Deleted or EntityState.Added ||
				                entry.Property(row => row.Kind).IsModified ||
				                entry.Property(row => row.Payload).IsModified ||
				                entry.Property(row => row.Subject).IsModified ||
				                (entry.Entity.Kind == PendingWriteKind.Send && entry.Property(row => row.State).IsModified))
				.ToList();

			// Both the original and the current subject are reported, so a row moved from P1 to P2
			// announces both. An added row's original value equals its current one, and Distinct
			// folds them together.
			var shown = visible
				.SelectMany(entry => new[] { entry.Property(row => row.Subject).OriginalValue, entry.Entity.Subject })
				.Distinct()
				.ToList();

			// Old and new kinds are collected the same way, so a merge that changed a row's kind
			// reports both.
			var shownKinds = visible
				.SelectMany(entry => new[] { entry.Property(row => row.Kind).OriginalValue, entry.Entity.Kind })
				.ToHashSet();

			await db.SaveChangesAsync(cancellationToken);
			await transaction.CommitAsync(cancellationToken);

			// Written rows are built after saving, so added rows carry the Ids the database gave
			// them.
			var written = kept.Select(RowOf).ToList();

			// The cache is updated under m_lock, so SnapshotAsync never copies a half-applied
			// change.
			using (m_lock.EnterScope())
			{
				foreach (var row in removed)
					rows.Remove(row.Id);

				foreach (var row in written)
					rows[row.Id] = row;
			}

			// committed runs once the cache is current, while the semaphore is still held, so the
			// next change already sees what it records.
			committed?.Invoke();

			// Handlers run before the semaphore is released, so a handler must not wait for
			// another change of this queue. A change with no visible row, such as a counted retry,
			// raises nothing.
			if (shown.Count > 0)
				Changed?.Invoke(new PendingWriteUpdate(shown, shownKinds));

			return new RowChangeResult(written, removed);
		}
		finally
		{
			m_writes.Release();
		}
	}

	/// <summary>
	/// Removes a create row with the rows <see cref="PendingWriteFolders" /> takes back
	/// with it, loosens the rows that waited on them, and removes the folders they leave.
	/// </summary>
	private static async Task TakeBackCreateAsync(MailDbContext db, PendingWriteEntity create,
		CancellationToken cancellationToken)
	{
		// Every queued row is read, of all accounts, for PendingWriteFolders to choose from.
		var account = await db.PendingWrites.ToListAsync(cancellationToken);

		var (remove, removedFolders) = PendingWriteFolders.TakenBackWith(create, account);

		db.PendingWrites.RemoveRange(remove);

		// Rows that waited on a removed row lose their DependsOn instead of being removed too.
		var goneIds = remove.Select(row => row.Id).ToHashSet();

		foreach (var row in account.Where(row =>
			         !goneIds.Contains(row.Id) && row.DependsOn is { } dependsOn && goneIds.Contains(dependsOn)))
		{
			row.DependsOn = null;
		}

		await MailFolderRows.RemoveAsync(db, removedFolders, cancellationToken);
	}

	/// <summary>
	/// Sets a send's row due now, or held until the send time chosen,
	/// clearing its attempts and last error.
	/// </summary>
	private static void ScheduleSend(PendingWriteEntity carrier, DateTimeOffset? heldUntil)
	{
		// Example: a null heldUntil gives Waiting with no time; a time gives Held until then. A
		// replaced send row starts over with zero attempts and no error.
		carrier.State = heldUntil is null ? PendingWriteState.Waiting : PendingWriteState.Held;
		carrier.NextAttempt = heldUntil;
		carrier.Attempts = 0;
		carrier.LastError = null;
	}

	/// <summary>
	/// A write and every row that waits on it, directly or through others.
	/// </summary>
	private static List<PendingWriteEntity> WithDependants(
		PendingWriteEntity refused, IReadOnlyList<PendingWriteEntity> account)
	{
		// Example: refused R, A waiting on R and B waiting on A. The first pass adds A, the second
		// adds B, and the third adds nothing and ends the loop. The result lists R first, and
		// removeIds keeps a loop of dependencies from being added twice.
		var remove = new List<PendingWriteEntity> { refused };
		var removeIds = new HashSet<long> { refused.Id };
		var grew = true;

		while (grew)
		{
			var added = account.Where(row => !removeIds.Contains(row.Id) &&
			                                 row.DependsOn is { } dependsOn && removeIds.Contains(dependsOn)).ToList();

			grew = added.Count > 0;

			foreach (var row in added)
			{
				remove.Add(row);
				removeIds.Add(row.Id);
			}
		}

		return remove;
	}

	/// <summary>
	/// Frees the move undos waiting on the landed row; every other row behind it
	/// follows the mail to <paramref name="standsAt" />, or is removed when it is <c>null</c>.
	/// </summary>
	private static void Follow(
		PendingWriteEntity landed, IReadOnlyList<PendingWriteEntity> waiting, LandedSubject? standsAt, MailDbContext db)
	{
		// Only undos waiting directly on the landed row are freed.
		var undos = waiting
			.Where(row => row.DependsOn == landed.Id && row.Kind == PendingWriteKind.MoveUndo)
			.ToList();

		// Each undo together with every row behind it; these rows stay where they are and keep
		// waiting on their undo.
		var behindUndos = undos
			.SelectMany(undo => WithDependants(undo, waiting))
			.Select(row => row.Id)
			.ToHashSet();

		foreach (var undo in undos)
			FreeUndo(undo, standsAt);

		// Skip(1) leaves out the landed row, which WithDependants always puts first.
		foreach (var row in WithDependants(landed, waiting).Skip(1).Where(row => !behindUndos.Contains(row.Id)))
		{
			if (standsAt is null)
			{
				db.PendingWrites.Remove(row);
				continue;
			}

			// Only rows on the landed row's subject follow the mail; rows behind it on other
			// subjects keep their own subject.
			if (row.Subject == landed.Subject)
			{
				row.AccountId = standsAt.AccountId;
				row.Subject = standsAt.Subject;
			}

			// Example: L landed from P1 at (2, P9), F waits on L and G waits on F, both on P1.
			// Both move to account 2 and P9; F stops waiting, and G still waits on F.
			if (row.DependsOn == landed.Id)
				row.DependsOn = null;
		}
	}

	/// <summary>
	/// Lets a move undo stop waiting, pointing it at the copy where the mail stands
	/// when that is a placement of another account.
	/// </summary>
	private static void FreeUndo(PendingWriteEntity undo, LandedSubject? standsAt)
	{
		// Example: for an undo of account 1, a standsAt of account 2 naming a placement gives that
		// placement's id. A standsAt in account 1, one naming no placement, or a null standsAt
		// clears the id.
		int? copyPlacementId = standsAt is not null &&
		                       standsAt.AccountId != undo.AccountId &&
		                       PendingWriteSubject.TryReadPlacement(standsAt.Subject, out var placementId)
			? placementId
			: null;

		// The payload must hold a MoveUndoWrite; Follow passes only rows of kind MoveUndo.
		var write = (MoveUndoWrite)PendingWritePayloadJson.Read(undo.Kind, undo.Payload);
		undo.Payload = PendingWritePayloadJson.Write(write with { CopyPlacementId = copyPlacementId });
		undo.DependsOn = null;
	}

	/// <summary>
	/// The subject a landed move or undo was queued on, and where its mail stands now:
	/// no landing when the mail stayed where it was.
	/// </summary>
	private static (string? Deleted, MoveLanding? Landing) LandingOf(PendingWriteEntity landed, LandedSubject? standsAt)
	{
		// Rows of other kinds leave m_landings as it is.
		if (landed.Kind is not (PendingWriteKind.Move or PendingWriteKind.MoveUndo))
			return (null, null);

		// When the mail stayed put, the subject comes back with no landing, which makes Record
		// drop any landing kept for that subject.
		if (standsAt is null || standsAt.Subject == landed.Subject)
			return (landed.Subject, null);

		// An undo gives a null source folder, so TakenBackBy can match such a landing only through
		// another undo.
		var sourceFolderId = (PendingWritePayloadJson.Read(landed.Kind, landed.Payload) as MoveWrite)?.SourceFolderId;
		return (landed.Subject, new MoveLanding(standsAt, sourceFolderId));
	}

	/// <summary>
	/// Runs as the committed callback of RemoveLandedOnPoolAsync, under the semaphore. m_landings
	/// is keyed by subject alone, without the account.
	/// </summary>
	private void Record(string? deleted, MoveLanding? landing)
	{
		if (deleted is null)
			return;

		if (landing is null)
		{
			m_landings.Remove(deleted);
			return;
		}

		m_landings[deleted] = landing;
	}

	/// <summary>
	/// The row an appended write waits on: none for draft writes and sends; for a
	/// move undo the latest move on its key being sent or held for a sign-in; for
	/// anything else the latest row on its key being sent or held for a sign-in,
	/// or a move undo.
	/// </summary>
	private static async Task<long?> WaitedForAsync(
		MailDbContext db, int accountId, string subject, IPendingWritePayload appended,
		CancellationToken cancellationToken)
	{
		if (appended is DraftSaveWrite or DraftDeleteWrite or SendWrite)
			return null;

		// The query reads the database as saved, not the entities tracked in this transaction.
		var rows = db.PendingWrites.Where(row => row.AccountId == accountId && row.Subject == subject);

		rows = appended is MoveUndoWrite
			? rows.Where(row => row.Kind == PendingWriteKind.Move &&
			                    (row.State == PendingWriteState.Sending || row.State == PendingWriteState.AwaitingSignIn))
			: rows.Where(row => row.State == PendingWriteState.Sending ||
			                    row.State == PendingWriteState.AwaitingSignIn ||
			                    row.Kind == PendingWriteKind.MoveUndo);

		// The highest Id among the matching rows is the one waited on.
		return await rows
			.OrderByDescending(row => row.Id)
			.Select(row => (long?)row.Id)
			.FirstOrDefaultAsync(cancellationToken);
	}

	/// <summary>
	/// The merge's answers for the waiting writes, newest first: writes the merge
	/// appends behind are skipped, a move undo stops the search, and only a
	/// forever-delete, folder delete, send or move undo answers more than one write.
	/// A flag write on a placement that is gone gets no answers.
	/// </summary>
	private static List<(PendingWriteEntity Write, PendingWriteMergeOutcome Outcome)> FoldAll(
		IReadOnlyList<PendingWriteEntity> waiting, IPendingWritePayload incoming, MailMessageFlags? storedFlags)
	{
		var answers = new List<(PendingWriteEntity Write, PendingWriteMergeOutcome Outcome)>();

		if (incoming is FlagWrite && storedFlags is null)
			return answers;

		foreach (var row in waiting)
		{
			var queued = PendingWritePayloadJson.Read(row.Kind, row.Payload);
			// For a write that is not a flag write, storedFlags is null and the merge is given the
			// type's default value.
			var outcome = PendingWriteMerge.Fold(queued, incoming, storedFlags.GetValueOrDefault());

			if (outcome is PendingWriteMergeOutcome.Append)
			{
				// A waiting undo the write cannot merge with ends the search, so nothing older
				// than the undo is weighed.
				if (queued is MoveUndoWrite)
					break;

				continue;
			}

			answers.Add((row, outcome));

			// Only these four kinds go on to answer older rows as well; any other write stops at
			// its first answer.
			if (incoming is not (DeleteForeverWrite or FolderDeleteWrite or SendWrite or MoveUndoWrite))
				break;
		}

		return answers;
	}

	/// <summary>
	/// The write to append: a flag write as weighed against the placement's stored
	/// flags, <c>null</c> when it changes nothing; any other write as it is.
	/// </summary>
	private static IPendingWritePayload? AppendedPayload(IPendingWritePayload incoming, MailMessageFlags? storedFlags)
	{
		// A flag write on a placement that is gone has no stored flags and is returned as it came.
		if (incoming is FlagWrite flag && storedFlags is { } flags)
			return (PendingWriteMerge.AgainstStore(flag, flags) as PendingWriteMergeOutcome.Replace)?.Payload;

		return incoming;
	}

	private static async Task<MailMessageFlags?> StoredFlagsAsync(
		MailDbContext db, string subject, CancellationToken cancellationToken)
	{
		PendingWriteSubject.TryReadPlacement(subject, out var placementId);

		// The cast to a nullable type makes a missing placement come back as null rather than as
		// default flags.
		return await db.MailFolderMessages
			.Where(placement => placement.Id == placementId)
			.Select(placement => (MailMessageFlags?)placement.Flags)
			.FirstOrDefaultAsync(cancellationToken);
	}

	/// <summary>
	/// The cached rows, loading them once - again after a failed or cancelled load.
	/// </summary>
	private Task<Dictionary<long, PendingWriteRow>> LoadedAsync(CancellationToken cancellationToken)
	{
		using (m_lock.EnterScope())
		{
			// A faulted or cancelled load is started again on the next call; a successful load is
			// kept for the queue's lifetime.
			if (m_loading is null || m_loading.IsFaulted || m_loading.IsCanceled)
				m_loading = m_background.Track(Task.Run(() => LoadOnPoolAsync(), CancellationToken.None));

			// Each caller waits with its own token and can stop waiting while the load goes on.
			return m_loading.WaitAsync(cancellationToken);
		}
	}

	private async Task<Dictionary<long, PendingWriteRow>> LoadOnPoolAsync()
	{
		await using var db = await m_dbFactory.CreateDbContextAsync(CancellationToken.None);

		// No tracking is needed, because the entities are only turned into row snapshots and never
		// saved from this context.
		var rows = (await db.PendingWrites.AsNoTracking().ToListAsync(CancellationToken.None))
			.ToDictionary(entity => entity.Id, RowOf);

		m_logger.LogInformation(
			"Loaded {Count} queued write(s) (pool thread {OnPool})",
			rows.Count, Thread.CurrentThread.IsThreadPoolThread);
		return rows;
	}

	private static PendingWriteRow RowOf(PendingWriteEntity entity)
	{
		// The payload is read according to its kind, so a row's Kind and Payload must agree.
		return new PendingWriteRow(
			entity.Id, entity.AccountId, entity.Subject, PendingWritePayloadJson.Read(entity.Kind, entity.Payload),
			entity.State, entity.Created, entity.Attempts, entity.NextAttempt, entity.DependsOn);
	}

	/// <summary>
	/// The rows a change wrote or added, as saved, and the rows it removed.
	/// </summary>
	private sealed record RowChangeResult(
		IReadOnlyList<PendingWriteRow> Written, IReadOnlyList<PendingWriteRow> Removed);

	/// <summary>
	/// Where a landed move left the mail, and the folder the move took it from.
	/// </summary>
	private sealed record MoveLanding(LandedSubject StandsAt, int? SourceFolderId)
	{
		/// <summary>
		/// Whether the write takes the mail back: an undo of the move, or a move
		/// back to the folder the move took it from.
		/// </summary>
		public bool TakenBackBy(IPendingWritePayload write) => write switch
		{
			MoveUndoWrite => true,
			MoveWrite move => move.DestinationFolderId == SourceFolderId,
			_ => false
		};
	}
}
