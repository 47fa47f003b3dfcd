/*
 * Keeps fire-and-forget tasks in a lock-guarded set so the shutdown path can wait for them. Track
 * adds a task and starts a continuation that removes it when it ends. Hold does the same and also
 * logs a fault. SettleAsync takes fresh snapshots until none of them holds an unfinished task.
 */
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Async;

/// <summary>Keeps work started in the background trackable until it has run its course (see <see cref="Track(Task)"/>).</summary>
public sealed class BackgroundWork
{
	private readonly ILogger<BackgroundWork> m_logger;
	private readonly HashSet<Task> m_running = [];

	public BackgroundWork(ILogger<BackgroundWork> logger)
	{
		m_logger = logger;
	}

	/// <summary>
	/// Tracks <paramref name="task"/> until it has run its course without anyone awaiting it,
	/// and logs it when it fails.
	/// </summary>
	public void Hold(Task task, string what)
	{
		// The reader is answered long before this; the work is only reported when it fails.
		_ = ReportFailureAsync(Track(task), what);
	}

	/// <summary>
	/// Keeps <paramref name="task"/> until it has run its course.
	/// </summary>
	public Task Track(Task task)
	{
		ArgumentNullException.ThrowIfNull(task);

		lock (m_running)
		{
			m_running.Add(task);
		}

		// The task is added before this continuation starts. For an already completed task the
		// continuation removes it at once, so the opposite order would leave it in the set for
		// good.
		_ = ReleaseAsync(task);
		return task;
	}

	/// <summary>Tracks a task and returns it, so it can still be awaited for its result.</summary>
	public Task<T> Track<T>(Task<T> task)
	{
		Track((Task)task);
		return task;
	}

	/// <summary>
	/// Waits until nothing this object knows about is running and nothing new has begun —
	/// for the shutdown path, which must not end the application under a task that stores
	/// and compacts behind it.
	/// </summary>
	public async Task SettleAsync(CancellationToken cancellationToken = default)
	{
		bool announced = false;
		// Loops because tasks tracked during the wait join the next snapshot; cancellation ends
		// the loop without an exception.
		while (!cancellationToken.IsCancellationRequested)
		{
			Task[] unfinished = Outstanding();
			if (unfinished.Length == 0)
			{
				return;
			}

			if (!announced)
			{
				m_logger.LogInformation("Waiting for {Count} piece(s) of background work", unfinished.Length);
				announced = true;
			}

			// A task that faults while the wait is under way is no reason to cancel this one;
			// its own logger already spoke.
			await Task.WhenAll(unfinished).WaitAsync(cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
		}
	}

	private Task[] Outstanding()
	{
		lock (m_running)
		{
			// Completed tasks whose removal has not run yet are left out of the snapshot.
			return [.. m_running.Where(task => !task.IsCompleted)];
		}
	}

	private async Task ReleaseAsync(Task task)
	{
		await task.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

		lock (m_running)
		{
			m_running.Remove(task);
		}
	}

	private async Task ReportFailureAsync(Task task, string what)
	{
		await task.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

		// A cancelled task has no Exception, so only faults are logged.
		if (task.Exception is { } exception)
		{
			m_logger.LogWarning(exception, "{What} failed after the reader was answered", what);
		}
	}
}
