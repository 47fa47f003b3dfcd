/*
 * Holds a compose session's current saved server copy behind a lock and runs each change to it
 * through one serial queue, in the order the changes were queued. Hold sets the copy, Saved and
 * Carries read it, and InTurnAsync hands each queued step's result back to its caller.
 */
using dorlerex.Core.Common.Async;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The one copy a compose session holds on its account's server, and the one queue that makes this session's every
/// change to that copy run one after another.
/// </summary>
public sealed class DraftCopy
{
	private readonly System.Threading.Lock m_lock = new();
	private readonly SerialQueue m_queue;
	private SavedDraft? m_saved;

	/// <summary>The copy held right now, or <see langword="null"/> when none is held.</summary>
	public SavedDraft? Saved
	{
		get
		{
			using var _ = m_lock.EnterScope();
			return m_saved;
		}
	}

	/// <param name="queueLogger">Labels the one queue's log lines.</param>
	public DraftCopy(ILogger<SerialQueue> queueLogger)
	{
		m_queue = new SerialQueue(queueLogger);
	}

	/// <summary>Whether the held copy is the message with the given id.</summary>
	public bool Carries(string messageId)
	{
		// Reading Saved once takes the lock once and compares against a single snapshot, even if
		// Hold swaps the copy meanwhile.
		var held = Saved;
		return MessageIds.Same(held?.MessageId, messageId);
	}

	/// <summary>
	/// Takes the copy to hold from now on, or none.
	/// </summary>
	public void Hold(SavedDraft? saved)
	{
		using var _ = m_lock.EnterScope();
		m_saved = saved;
	}

	/// <summary>
	/// Carries out one step after everything queued ahead of it and reports its result.
	/// </summary>
	public async Task<T> InTurnAsync<T>(Func<Task<T>> work)
	{
		// The queued step carries no value of its own, so the result travels through this source
		// instead. Asynchronous continuations keep the caller's code after the await from running
		// inside the queue's step.
		var answered = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		await m_queue.EnqueueAsync(async () => answered.SetResult(await work()));
		return await answered.Task;
	}
}
