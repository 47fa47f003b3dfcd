/*
 * Runs every store write on one SerialQueue, so no two writes overlap. Each write is wrapped so
 * that its result, exception or cancellation goes to the caller's own task instead of the queue's
 * task. The queue's task is handed to BackgroundWork to be tracked. A drain enqueues an empty
 * write and waits for it, which works because the queue runs items in order.
 */
using dorlerex.Core.Common.Async;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Data;

/// <summary>
/// The one lane every write to the store goes down, one write after the next, never two at once.
///
/// SQLite takes one writer at a time, so writes are run one after the other on a serial queue, and the
/// queue's work is tracked by <see cref="BackgroundWork" />.
///
/// <see cref="EnqueueAsync(Func{Task})"/> returns once the write ran, so a caller can go on and read what
/// it wrote; the writes themselves run on the queue, not on the caller's thread. <see cref="DrainAsync"/>
/// waits until everything queued before it has run.
/// </summary>
public sealed class StoreWriteQueue
{
  private readonly SerialQueue m_queue;
  private readonly BackgroundWork m_background;

  public StoreWriteQueue(BackgroundWork background, ILogger<SerialQueue> queueLogger)
  {
    m_background = background;
    // The queue is created here and owned by this instance alone, so only writes sent through it
    // are kept in order.
    m_queue = new SerialQueue(queueLogger);
  }

  /// <summary>Runs a write through the lane and returns once it finished, with what it threw.</summary>
  public Task EnqueueAsync(Func<Task> work)
  {
    ArgumentNullException.ThrowIfNull(work);
    // The true value is a throwaway result that lets the untyped overload reuse the typed one.
    return EnqueueAsync(async () =>
    {
      await work();
      return true;
    });
  }

  /// <summary>Runs a write through the lane and returns what it returned once it finished, with what it threw.</summary>
  public Task<T> EnqueueAsync<T>(Func<Task<T>> work)
  {
    ArgumentNullException.ThrowIfNull(work);

    // Continuations run asynchronously, so the caller's code after the await does not run inline
    // on the queue and hold up the next write.
    var outcome = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

    // The wrapper catches every exception, so the tracked queue task never carries a write's
    // failure.
    m_background.Track(m_queue.EnqueueAsync(async () =>
    {
      try
      {
        outcome.SetResult(await work());
      }
      catch (OperationCanceledException cancellation)
      {
        // Keeps the cancellation's token, so the caller's task is canceled rather than faulted.
        outcome.SetCanceled(cancellation.CancellationToken);
      }
      catch (Exception error)
      {
        outcome.SetException(error);
      }
    }));

    return outcome.Task;
  }

  /// <summary>
  /// Waits until everything queued before this call has run, not raising what the writes threw: each
  /// write's own outcome is handed to its caller.
  /// </summary>
  public Task DrainAsync(CancellationToken cancellationToken) => EnqueueAsync(() => Task.CompletedTask).WaitAsync(cancellationToken);
}
