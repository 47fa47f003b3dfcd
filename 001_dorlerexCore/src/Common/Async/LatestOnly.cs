/*
 * Keeps one cancellation source for the request that is current. RunAsync swaps its own source in
 * under the lock, cancels the one it displaced and then runs the work. When the work ends, only
 * the request that still owns the slot clears and disposes it, and that ownership is what RunAsync
 * returns.
 */
namespace dorlerex.Core.Common.Async;

/// <summary>
/// Runs one piece of work at a time and lets a newer request cancel the one in flight — for a
/// reload that must switch to the new target, not the one the reader has moved on from.
/// </summary>
/// <remarks>
/// Taking over the current request happens under the gate in one step, so a request placed
/// later always replaces one placed earlier.
/// </remarks>
public sealed class LatestOnly : IDisposable
{
	private readonly Lock m_gate = new();
	private CancellationTokenSource? m_running;
	private bool m_disposed;

	/// <summary>True while a request is running — it may nevertheless be about to be superseded.</summary>
	public bool IsRunning
	{
		get { using var scope = m_gate.EnterScope(); return m_running is not null; }
	}

	/// <summary>
	/// Cancels the request in flight and runs <paramref name="work"/> in its place. Returns
	/// whether this request was still the current one when it ended.
	/// </summary>
	public async Task<bool> RunAsync(Func<CancellationToken, Task> work)
	{
		ArgumentNullException.ThrowIfNull(work);
		ObjectDisposedException.ThrowIf(m_disposed, this);

		var mine = new CancellationTokenSource();
		CancellationTokenSource? previous;
		using (m_gate.EnterScope())
		{
			previous = m_running;
			m_running = mine;
		}

		if (previous is not null)
		{
			// The previous work is only told to stop and is not awaited, so it can still be
			// finishing while this work begins.
			await previous.CancelAsync();
			previous.Dispose();
		}

		bool current = false;
		try
		{
			await work(mine.Token);
		}
		catch (OperationCanceledException) when (mine.IsCancellationRequested)
		{
			// This request was itself superseded, not the method being torn down.
		}
		finally
		{
			// Only if this request still owns the gate — a newer one owns its own token, and
			// ending it might cancel work that has not started yet.
			using (m_gate.EnterScope())
			{
				// Example: A runs and B replaces it. A's finally sees B in the slot, returns false
				// and leaves B alone, while B later returns true.
				current = m_running == mine;
				if (current)
				{
					m_running = null;
				}
			}

			if (current)
			{
				mine.Dispose();
			}
		}

		return current;
	}

	/// <summary>Cancels whatever is running without a successor to take its place.</summary>
	public void Cancel()
	{
		using var scope = m_gate.EnterScope();
		// Leaves the slot set, so the cancelled request clears it itself and still returns true.
		m_running?.Cancel();
	}

	public void Dispose()
	{
		using var scope = m_gate.EnterScope();
		if (m_disposed)
		{
			return;
		}

		m_disposed = true;
		m_running?.Cancel();
		m_running?.Dispose();
		m_running = null;
	}
}
