/*
 * Tracks started read-back tasks in a lock-guarded set. Each task removes itself when it ends,
 * whatever the outcome, and WhenIdleAsync waits until no unfinished task remains.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The read-back tasks that have been started and have not yet finished. A caller
/// that needs them out of the way waits on <see cref="WhenIdleAsync"/>.
/// </summary>
public sealed class PendingReadBacks
{
	private readonly Lock m_lock = new();
	private readonly HashSet<Task> m_running = new();

	/// <summary>
	/// Registers a task so that <see cref="WhenIdleAsync"/> waits for it, and forgets
	/// it again the moment it finishes — whatever it concluded.
	/// </summary>
	public void Hold(Task readBack)
	{
		ArgumentNullException.ThrowIfNull(readBack, nameof(readBack));

		using (m_lock.EnterScope())
			m_running.Add(readBack);

		// The release runs detached; it removes the task once it ends, so a held task never stays
		// in the set after finishing.
		_ = ReleaseAsync(readBack);
	}

	public async Task WhenIdleAsync(CancellationToken cancellationToken = default)
	{
		// Loops because new tasks can be held while a wait is under way; it returns only once a
		// snapshot has no unfinished task.
		for (; ; )
		{
			Task[] running;

			using (m_lock.EnterScope())
				running = m_running.Where(task => !task.IsCompleted).ToArray();

			if (running.Length == 0)
				return;

			// SuppressThrowing means neither a faulted read-back nor a cancelled wait throws here,
			// so the wait simply goes on to the next check.
			await Task
				.WhenAll(running)
				.WaitAsync(cancellationToken)
				.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

			// With throwing suppressed above, cancellation only reaches the caller through this
			// explicit check.
			cancellationToken.ThrowIfCancellationRequested();
		}
	}

	private async Task ReleaseAsync(Task readBack)
	{
		await readBack.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

		using (m_lock.EnterScope())
			m_running.Remove(readBack);
	}
}
