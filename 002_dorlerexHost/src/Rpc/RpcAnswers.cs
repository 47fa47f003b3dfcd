/*
 * Wraps the body of each RPC handler so a failure is logged as a warning with its method name and
 * still reaches the caller, while cancellation passes unlogged. One form rethrows the same
 * exception with its stack; the other replaces it with an InvalidOperationException whose message
 * combines a failure text with the original message.
 */
using dorlerex.Core.Common.Notifications;
using Microsoft.Extensions.Logging;

namespace dorlerex.Host.Rpc;

/// <summary>Per-answer isolation - a request that fails is logged with its method before the failure goes back to the caller.</summary>
public static class RpcAnswers
{
	/// <summary>A failure is logged and rethrown; a cancelled answer is not logged.</summary>
	public static async Task<T> AnswerAsync<T>(ILogger logger, string method, Func<Task<T>> work)
	{
		ArgumentNullException.ThrowIfNull(logger);
		ArgumentNullException.ThrowIfNull(work);

		try
		{
			// The filter also lets subclasses of OperationCanceledException, such as
			// TaskCanceledException, through without a log entry.
			return await work();
		}
		catch(Exception exception) when(exception is not OperationCanceledException)
		{
			logger.LogWarning(exception, "request {Method} failed", method);

			throw;
		}
	}

	/// <summary>The same for work without a result.</summary>
	public static Task AnswerAsync(ILogger logger, string method, Func<Task> work)
	{
		ArgumentNullException.ThrowIfNull(work);

		// Reuses the generic form with a null result, so logging and the null check on the logger
		// live in one place.
		return AnswerAsync(logger, method, async () =>
		{
			await work();

			return (object?)null;
		});
	}

	/// <summary>The failure names what was being asked - the original exception is kept as inner exception.</summary>
	public static async Task<T> AnswerAsync<T>(ILogger logger, string method, string failure, Func<Task<T>> work)
	{
		ArgumentNullException.ThrowIfNull(logger);
		ArgumentNullException.ThrowIfNull(work);

		try
		{
			return await work();
		}
		catch(Exception exception) when(exception is not OperationCanceledException)
		{
			logger.LogWarning(exception, "request {Method} failed", method);

			// The original stays as inner exception, so the cause survives beside the combined
			// message.
			throw new InvalidOperationException(FailureText.Quoting(failure, exception.Message), exception);
		}
	}
}
