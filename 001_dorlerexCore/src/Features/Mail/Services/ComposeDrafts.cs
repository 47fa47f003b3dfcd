/*
 * Keeps drafts in the local store and mirrors them to the account's drafts folder through the
 * PendingWrites queue. The public save, send and hold paths all write the request locally through
 * HeldAsync first, then enqueue a DraftSaveWrite or SendWrite. WriteServerCopyAsync and
 * SendQueuedAsync carry out those writes, reading the draft back from the local store rather than
 * from the request. The m_drafts map, guarded by m_lock, holds one DraftCopy per draft, which
 * remembers the last server copy and, through InTurnAsync, makes the work on one draft run one
 * step at a time. A draft missing from the map is rebuilt from the ServerCopy the local store
 * recorded.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Notifications;
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Common.Sync;
using dorlerex.Core.Common.Writes;
using dorlerex.Core.Features.Accounts.Services;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// Writes an open compose window down into its local draft and hands it to the account's own drafts folder in the background, a save at a time.
///
/// Every save replaces the server copy the previous save wrote, and the removal of that copy is queued behind it. Several windows over one message share one copy, so what one window wrote is exactly what the next save replaces.
public sealed class ComposeDrafts(DraftWrites writes, LocalDrafts local, PendingWrites queue, ILogger<SerialQueue> queueLogger, ISettingsStore settings, AccountHealth health, AccountService accounts, TimeProvider clock, ILogger<ComposeDrafts> logger)
{
	private readonly LocalDrafts m_local = local;

	/// The copy of every draft this engine currently handles, by the draft's local id.
	private readonly Lock m_lock = new();
	/// <summary>
	/// Read and written only under m_lock; it holds at most one DraftCopy per draft id, and in
	/// CopyOfAsync the first copy inserted wins.
	/// </summary>
	private readonly Dictionary<Guid, DraftCopy> m_drafts = [];

	/// The draft whose server copy carries the given message, if there is one, so a second window over the same message continues that draft rather than writing it anew.
	public Guid? IdCarrying(string messageId)
	{
		// Only drafts already in the map are scanned, so a draft known solely to the local store
		// is not found and the answer is null.
		using var _ = m_lock.EnterScope();

		foreach (var (id, drafts) in m_drafts)
		{
			if (drafts.Carries(messageId))
			{
				return id;
			}
		}

		return null;
	}

	/// Makes a message that is already on the server the one the next save replaces. Answers with the draft that carries it: an existing one if a draft already carries it, otherwise a new one.
	public Guid Carry(SavedDraft saved)
	{
		// The search and the insertion share one lock scope, so two concurrent Carry calls for the
		// same message get one draft id rather than two.
		using (m_lock.EnterScope())
		{
			foreach (var (id, drafts) in m_drafts)
			{
				if (drafts.Carries(saved.MessageId))
				{
					return id;
				}
			}

			// The server's version becomes the one the next save replaces rather than living on beside a copy saved afterwards.
			var copy = NewCopy();
			copy.Hold(saved);

			// The new id has no local row yet; the first HeldAsync for it, at revision 1, finds
			// this copy through DraftKnown and records its Saved copy in the local store.
			var draftId = Guid.NewGuid();
			m_drafts[draftId] = copy;

			return draftId;
		}
	}

	/// Keeps the written message locally without putting anything in the outbox: what an open compose window does when it stops showing, so the message reappears as it was left when it is opened again.
	public async Task HoldAsync(ComposeRequest request, CancellationToken cancellationToken = default) =>
		await HeldAsync(request, cancellationToken);

	/// Writes a message down locally and queues its upload into the account's own drafts folder.
	public async Task<ComposeOutcome> SaveAsync(ComposeRequest request, CancellationToken cancellationToken = default)
	{
		// Checked before anything is written, so a request without an account leaves the local
		// store untouched.
		var accountId = request.AccountId ?? throw new ComposeException("Ohne Konto lässt sich kein Entwurf sichern.");

		// The local write comes first because the queued upload reads the draft from the local
		// store when it runs, not from this request.
		await HeldAsync(request, cancellationToken);

		try
		{
			// Only the enqueue is wrapped: a failure here keeps the local save and is rethrown as
			// ComposeException quoting the message, while cancellation passes through unchanged.
			await QueueServerCopyAsync(request.DraftId, accountId, cancellationToken);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			throw new ComposeException(FailureText.Quoting("Entwurf konnte nicht gesichert werden", exception.Message), exception);
		}

		return new ComposeOutcome(request.DraftId, "Als Entwurf gesichert.");
	}

	/// Queues the upload of a message into the account's own drafts folder.
	public Task QueueServerCopyAsync(Guid draftId, int accountId, CancellationToken cancellationToken = default) =>
		queue.EnqueueAsync(accountId, PendingWriteSubject.Draft(draftId), new DraftSaveWrite(draftId), false, cancellationToken);

	/// Writes a message into the account's own drafts folder, in place of its earlier copy when there is one. Writes of one draft run in turn. Answers whether it wrote a copy; a draft that is gone writes nothing, and a write the server refuses for good is recorded with the draft.
	public async Task<bool> WriteServerCopyAsync(Guid draftId, CancellationToken cancellationToken = default)
	{
		// The copy is fetched before the turn; CopyOfAsync may rebuild it from the local store's
		// ServerCopy.
		var copy = await CopyOfAsync(draftId, cancellationToken);

		// InTurnAsync runs the body after any earlier work on this same DraftCopy, so two saves do
		// not both read the same Saved as the copy to replace.
		return await copy.InTurnAsync(async () =>
		{
			// Read again inside the turn, so the revision written is the latest one held locally,
			// not the one current when the write was queued.
			var local = await m_local.GetAsync(draftId, cancellationToken);
			if (local is null)
			{
				// Drop removes the map entry only if it is still this copy, so a newer copy added
				// under the same id is left alone.
				Drop(draftId, copy);
				logger.LogInformation("Draft {DraftId} is gone, no server copy written", draftId);
				return false;
			}

			try
			{
				// A failure that WriteFailureRule does not class as lasting reaches the caller
				// without being recorded.
				await WriteCopyAsync(local, copy, cancellationToken);
			}
			catch (Exception exception) when (WriteFailureRule.KindOf(exception) == WriteFailureKind.Lasting)
			{
				// What the server refused is kept with the draft so the list can mark it instead of presenting a copy that was never made.
				await m_local.RecordRefusalAsync(draftId, local.Revision, cancellationToken);

				// Rethrown after recording, so the caller still sees the failure; the refusal is
				// tied to the revision that was tried.
				throw;
			}

			return true;
		});
	}

	/// Queues a message to go out through its account: writes it down locally and queues the send, held back for the configured time so it can still be taken back.
	public async Task<SendState> SendAsync(ComposeRequest request, CancellationToken cancellationToken = default)
	{
		// Refusal gives the reason the account or draft cannot be sent; the account id is taken
		// only when there is no refusal and an account is set, otherwise the refusal text or a
		// generic prompt is thrown.
		var refusal = ComposeSendRule.Refusal(request.AccountId, request.Draft);
		var accountId = refusal is null && request.AccountId is { } account
			? account
			: throw new ComposeException(refusal ?? "Bitte ein Konto zum Senden auswählen.");

		// Written locally before the send is queued, because SendQueuedAsync later reads the local
		// row, not this request.
		await HeldAsync(request, cancellationToken);

		// A negative setting is clamped to zero and an absent one gives 10: a setting of -5 yields
		// no hold, 10 yields ten seconds.
		var hold = TimeSpan.FromSeconds(Math.Max(0, settings.GetInt("mail.send.hold", 10)));
		// With no hold, heldUntil is null; otherwise it is now plus the hold, so sending at time T
		// with the default holds until T plus 10 seconds.
		var heldUntil = hold > TimeSpan.Zero ? clock.GetUtcNow() + hold : (DateTimeOffset?)null;

		try
		{
			// Fixed now rather than by whoever sends it, so every attempt carries the same Message-ID.
			var messageId = MessageIdBuilder.ForSender(await SenderAddressAsync(accountId, cancellationToken));

			// Only the address lookup and the enqueue sit in the try, so the local save made above
			// stays when queuing fails.
			await queue.EnqueueSendAsync(accountId, new SendWrite(request.DraftId, messageId), heldUntil, cancellationToken);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			throw new ComposeException(FailureText.Quoting("Senden fehlgeschlagen", exception.Message), exception);
		}

		// The returned state uses the clamped hold and the reach AccountHealth reports for the
		// account at this moment.
		return SendStateRule.Queued(request.DraftId, health.Of(accountId).Reach, hold);
	}

	/// Sends the draft one queued send carries, run by the outbox once the hold has run out. A draft that is gone meanwhile has nothing to send. After sending, the draft and its server copy are let go. Answers with the id of the message the draft answered, if any.
	public async Task<int?> SendQueuedAsync(SendWrite send, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(send);

		var copy = await CopyOfAsync(send.DraftId, cancellationToken);

		return await copy.InTurnAsync(async () =>
		{
			// Read again inside the turn, so the text sent is the last revision saved before the
			// hold ran out.
			var local = await m_local.GetAsync(send.DraftId, cancellationToken);
			if (local is null)
			{
				Drop(send.DraftId, copy);
				logger.LogInformation("Draft {DraftId} is gone, nothing sent", send.DraftId);
				return null;
			}

			// Files are read from disk here; a missing one raises LocalDraftFileMissingException
			// before anything is sent, leaving the draft and its copy in place.
			var draft = ComposeSendRule.Outgoing(await WithFilesAsync(local, cancellationToken));

			// The send is outside the try below, so a send failure propagates and the draft and
			// its server copy are kept.
			await writes.Send(local.AccountId, draft, send.MessageId, cancellationToken);

			try
			{
				// Queues removal of the server copy, clears the held copy, then deletes the map
				// entry and the local row.
				await LetGoAsync(send.DraftId, copy, cancellationToken);
			}
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				// The message has gone out regardless, so a failed clean-up is only logged.
				logger.LogWarning(exception, "Draft {DraftId} was sent and could not be let go", send.DraftId);
			}

			return draft.AnsweredMessageId;
		});
	}

	/// Deletes the draft: takes back its queued send and waiting uploads, queues the removal of its server copy and forgets it locally.
	public async Task<ComposeOutcome> DiscardAsync(Guid draftId, CancellationToken cancellationToken = default)
	{
		try
		{
			// The send is taken back first: if it is already being sent, a ComposeException stops
			// the discard before anything is withdrawn or removed.
			await TakeBackSendAsync(draftId, cancellationToken);
			// Queued uploads of this draft are withdrawn before removal of its server copy is
			// queued.
			await TakeBackWaitingSaveAsync(draftId, cancellationToken);

			var copy = await CopyOfAsync(draftId, cancellationToken);

			// Letting go inside the turn waits for a write already running on this draft, so the
			// removal queued is for the copy that write produced.
			await copy.InTurnAsync(async () =>
			{
				await LetGoAsync(draftId, copy, cancellationToken);

				return true;
			});
		}
		catch (Exception exception) when (exception is not OperationCanceledException and not ComposeException)
		{
			// Other failures are wrapped with a quoted message; ComposeException and cancellation
			// pass through as thrown.
			throw new ComposeException(FailureText.Quoting("Entwurf konnte nicht gelöscht werden", exception.Message), exception);
		}

		// No draft id is returned, since the draft has just been forgotten.
		return new ComposeOutcome(null, "Entwurf gelöscht.");
	}

	/// Takes back the queued send of a draft if it is still held back in the outbox. Refused once the message is already being sent.
	public async Task TakeBackSendAsync(Guid draftId, CancellationToken cancellationToken = default)
	{
		// Only BeingSent leads to the throw; any other outcome, including nothing held to take
		// back, returns quietly.
		var taken = await queue.TakeBackSendAsync(draftId, cancellationToken) is SendTakeBackOutcome.BeingSent;

		if (taken)
		{
			throw new ComposeException("Die Nachricht wird bereits gesendet.");
		}
	}

	private DraftCopy NewCopy() => new(queueLogger);

	/// Writes the message down locally and answers with its revision. A first revision of a draft whose server copy is already known records that copy with it.
	private async Task<int> HeldAsync(ComposeRequest request, CancellationToken cancellationToken)
	{
		// Checked here as well because HoldAsync reaches this method without the check in
		// SaveAsync.
		var accountId = request.AccountId ?? throw new ComposeException("Ohne Konto lässt sich kein Entwurf sichern.");

		// The request's files are mapped to the local store's form under this draft id before the
		// fields are built from the draft.
		var fields = LocalDraftFields.Of(request.Draft, m_local.ToLocalFiles(request.DraftId, request.Files));
		// The store answers with the revision this write produced; 1 marks the first write of this
		// draft.
		var revision = await m_local.HoldAsync(request.DraftId, accountId, fields, cancellationToken);

		if (revision is 1)
		{
			// A draft adopted through Carry has a copy in the map but no local row before this
			// write, so its carried server copy is recorded now, passing revision 0.
			if (DraftKnown(request.DraftId)?.Saved is { } carried)
			{
				await m_local.RecordServerCopyAsync(request.DraftId, carried, 0, cancellationToken);
			}
		}

		return revision;
	}

	/// Writes the draft into the drafts folder, records the new server copy, and queues the removal of the copy it replaced.
	private async Task WriteCopyAsync(LocalDraft local, DraftCopy copy, CancellationToken cancellationToken)
	{
		// Files are read before the save, so a missing file fails the write before anything
		// reaches the server.
		var draft = await WithFilesAsync(local, cancellationToken);
		// Captured before the save because copy.Hold below replaces Saved with the new copy.
		var replaced = copy.Saved;

		// The save is told which copy it replaces and answers with the newly written one.
		var written = await writes.Save(local.AccountId, draft, replaced, cancellationToken);
		copy.Hold(written);
		// Recorded with the revision that was written, after the in-memory copy is updated.
		await m_local.RecordServerCopyAsync(local.Id, written, local.Revision, cancellationToken);

		if (replaced is { } superseded)
		{
			// Removal of the old copy is queued only after the new one is recorded; a failure
			// before this point leaves the old copy in place.
			await QueueRemovalAsync(local.Id, superseded, cancellationToken);
		}
	}

	/// Takes back every queued upload of a draft.
	private async Task TakeBackWaitingSaveAsync(Guid draftId, CancellationToken cancellationToken)
	{
		var subject = PendingWriteSubject.Draft(draftId);

		// Works on a snapshot and withdraws only rows whose payload is a DraftSaveWrite, so other
		// writes under this draft's subject stay queued.
		foreach (var row in (await queue.SnapshotAsync(cancellationToken)).Where(row => row.Subject == subject && row.Payload is DraftSaveWrite))
		{
			await queue.TakeBackAsync(row.Id, cancellationToken);
		}
	}

	/// Queues the removal of the draft's server copy, if it has one, and forgets the draft.
	private async Task LetGoAsync(Guid draftId, DraftCopy copy, CancellationToken cancellationToken)
	{
		if (copy.Saved is { } saved)
		{
			// The removal is queued under the copy's own account id, which QueueRemovalAsync takes
			// from the SavedDraft.
			await QueueRemovalAsync(draftId, saved, cancellationToken);
		}

		// Clearing Saved means a later turn on this same DraftCopy finds no server copy to replace
		// or remove.
		copy.Hold(null);

		await ForgetAsync(draftId, cancellationToken);
	}

	/// Queues the removal of a copy from its account's own drafts folder.
	private Task QueueRemovalAsync(Guid draftId, SavedDraft copy, CancellationToken cancellationToken) =>
		queue.EnqueueAsync(copy.AccountId, PendingWriteSubject.Draft(draftId), copy.ToDeleteWrite(), false, cancellationToken);

	/// The copy of a draft, made from what the local store remembers of it when it is not already known. Concurrent callers share the copy that was added first.
	private async Task<DraftCopy> CopyOfAsync(Guid draftId, CancellationToken cancellationToken)
	{
		// Fast path under the lock; otherwise the local row is read with the lock released, since
		// it is not held across an await.
		if (DraftKnown(draftId) is { } known)
		{
			return known;
		}

		var held = await m_local.GetAsync(draftId, cancellationToken);
		var copy = NewCopy();
		// A missing local row gives a copy that holds null, meaning no server copy is known.
		copy.Hold(held?.ServerCopy);

		using (m_lock.EnterScope())
		{
			// Checked again under the lock: a copy another caller inserted during the read wins
			// and this one is discarded, so every caller shares one DraftCopy and its turns.
			if (m_drafts.TryGetValue(draftId, out var existing))
			{
				return existing;
			}

			m_drafts[draftId] = copy;

			return copy;
		}
	}

	private DraftCopy? DraftKnown(Guid draftId)
	{
		using (m_lock.EnterScope())
		{
			// Null when the draft is not in the map.
			return m_drafts.GetValueOrDefault(draftId);
		}
	}

	/// Forgets a draft: its book-keeping here and its local row.
	private async Task ForgetAsync(Guid draftId, CancellationToken cancellationToken)
	{
		using (m_lock.EnterScope())
		{
			// Removed whatever copy is held, unlike Drop, and before the local row is deleted.
			m_drafts.Remove(draftId);
		}

		await m_local.ForgetAsync(draftId, cancellationToken);
	}

	/// Forgets the copy of a draft, if it is still the given one, without touching its local row.
	private void Drop(Guid draftId, DraftCopy copy)
	{
		using var _ = m_lock.EnterScope();

		// A reference comparison, so a copy another caller inserted for the same id after this one
		// is not removed.
		if (m_drafts.TryGetValue(draftId, out var held) && held == copy)
		{
			m_drafts.Remove(draftId);
		}
	}

	/// The draft as it is written out, with its files read from the local store.
	private async Task<MailDraft> WithFilesAsync(LocalDraft local, CancellationToken cancellationToken)
	{
		try
		{
			// The fields become a MailDraft whose attachments are the bytes read now; read errors
			// other than missing files or folders pass through unwrapped.
			return local.Fields.ToDraft() with { Attachments = await ComposeFiles.ReadAsync(m_local.FilesOf(local), cancellationToken) };
		}
		catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
		{
			// A file of the draft is gone, so the draft cannot be written out as it stands.
			throw new LocalDraftFileMissingException(local.Id, exception);
		}
	}

	/// The address of the account, which the Message-ID is built from.
	private async Task<string> SenderAddressAsync(int accountId, CancellationToken cancellationToken) =>
		(await accounts.GetAccountsAsync(cancellationToken)).FirstOrDefault(account => account.Id == accountId)?.EmailHint ?? string.Empty;
}

/// Something a compose window could not do, carrying a sentence the window can show as it stands.
public sealed class ComposeException(string message, Exception? innerException = null) : Exception(message, innerException);
