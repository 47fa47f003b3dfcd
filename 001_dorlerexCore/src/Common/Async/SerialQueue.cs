/*
 * Chains queued work onto one tail task. Each piece awaits the previous tail and then runs on the
 * thread pool, and the tail becomes a wrapper that logs and swallows that piece's failure. The
 * task handed back to the caller is the unwrapped piece, so it still faults.
 */
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Async;

/// <summary>
/// Runs pieces of work one after the other and lets the caller go as soon as it has been
/// queued, not when it has run. A failing piece does not stop the pieces behind it.
/// </summary>
/// <remarks>
/// Kept off the thread the caller is using, on a pool thread: the caller may hold a lock the
/// work needs.
/// </remarks>
public sealed class SerialQueue
{
	private readonly ILogger<SerialQueue> m_logger;
	private readonly Lock m_lock = new();
	/// <summary>
	/// Never faults, because after the first enqueue it is always a SettledAsync wrapper; the next
	/// piece's await on it therefore cannot throw.
	/// </summary>
	private Task m_tail = Task.CompletedTask;

	public SerialQueue(ILogger<SerialQueue> logger)
	{
		m_logger = logger;
	}

	/// <summary>
	/// Queues <paramref name="work"/> behind whatever is queued already, and returns at once.
	/// Awaiting the returned task waits for this piece of work, never for the ones behind it.
	/// </summary>
	public Task EnqueueAsync(Func<Task> work)
	{
		ArgumentNullException.ThrowIfNull(work);

		using var scope = m_lock.EnterScope();
		// The tail is read and replaced under one lock, so two callers never chain onto the same
		// tail and run side by side.
		Task queued = RunAfterAsync(m_tail, work);
		m_tail = SettledAsync(queued);
		return queued;
	}

	private static async Task RunAfterAsync(Task previous, Func<Task> work)
	{
		// Waits for the one ahead, so this work does not overlap it.
		await previous.ConfigureAwait(false);
		// The work itself on a pool thread — the caller may hold a lock it needs.
		await Task.Run(work).ConfigureAwait(false);
	}

	private async Task SettledAsync(Task queued)
	{
		try
		{
			await queued.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// Contained: the pieces behind this one are still queued behind it and still run.
			m_logger.LogWarning(ex, "Queued work failed; the work behind it still runs");
		}
	}
}
