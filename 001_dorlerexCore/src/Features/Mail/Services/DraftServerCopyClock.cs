/*
 * Runs a periodic background loop that queues server copies of locally edited drafts. Start
 * launches RunAsync on a PeriodicTimer driven by the injected TimeProvider; every tick calls
 * TickAsync, which reads the drafts ahead of their server copy and a snapshot of the pending write
 * queue. TickAsync then asks ComposeDrafts to queue a copy for each draft IsDue accepts. A failed
 * tick is logged and the loop carries on; only cancellation through StopAsync or DisposeAsync ends
 * it.
 */
using Microsoft.Extensions.Logging;
using dorlerex.Core.Common.Writes;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Turns the drafts idle at a revision whose server copy is overdue into queued copy writes,
/// so a draft edited without a connection does not wait for some other event to reach its copy.
/// </summary>
public sealed class DraftServerCopyClock : IAsyncDisposable
{
    /// <summary>How often the idle drafts are examined.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(15);

    /// <summary>How much time may pass after the last server copy before the next is due.</summary>
    public static readonly TimeSpan CopyInterval = TimeSpan.FromMinutes(1);

    readonly LocalDrafts m_local;
    readonly PendingWrites m_queue;
    readonly ComposeDrafts m_drafts;
    readonly TimeProvider m_clock;
    readonly ILogger<DraftServerCopyClock> m_logger;

    /// <summary>
    /// Both fields are null while the clock is stopped and both are set together by Start, which is
    /// how Start and StopAsync tell whether a loop is running.
    /// </summary>
    CancellationTokenSource? m_stop;
    Task? m_run;

    public DraftServerCopyClock(
        LocalDrafts local,
        PendingWrites queue,
        ComposeDrafts drafts,
        TimeProvider clock,
        ILogger<DraftServerCopyClock> logger
    )
    {
        m_local = local;
        m_queue = queue;
        m_drafts = drafts;
        m_clock = clock;
        m_logger = logger;
    }

    public void Start()
    {
        // A second Start while a loop is running does nothing, so at most one loop runs at a time.
        if (m_run != null)
            return;

        // Because the timer is built on the injected TimeProvider, a fake time provider can
        // advance the ticks without real waiting.
        var timer = new PeriodicTimer(Tick, m_clock);
        m_stop = new CancellationTokenSource();
        var stop = m_stop.Token;

        // The task gets no cancellation token, so it always starts; stopping happens through the
        // token passed into RunAsync.
        m_run = Task.Run(() => RunAsync(timer, stop), CancellationToken.None);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (m_stop == null)
            return;

        // Cancelling first makes the pending timer wait end, and then the loop's task is awaited.
        await m_stop.CancelAsync();

        // The caller's token only limits how long this call waits; it does not stop the loop
        // itself.
        if (m_run != null)
            await m_run.WaitAsync(cancellationToken);

        // The fields are cleared only after the loop has ended, so Start may run again afterwards.
        // If the wait above was cancelled, they stay set.
        m_stop.Dispose();
        m_stop = null;
        m_run = null;
    }

    /// <summary>
    /// Disposal passes no token, so it waits for as long as the running tick needs to finish.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>
    /// One examination: queues a server copy for every draft ahead of its copy that is due.
    /// </summary>
    public async Task TickAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<LocalDraft> ahead = await m_local.AheadAsync(cancellationToken);
        IReadOnlyList<PendingWriteRow> rows = await m_queue.SnapshotAsync(cancellationToken);
        // Collects the ids of drafts that already have a pending save or send write; payloads of
        // any other kind map to null and are dropped.
        var queued = rows.Select(row => row.Payload switch
            {
                DraftSaveWrite { DraftId: var id } => (Guid?)id,
                SendWrite { DraftId: var id } => id,
                _ => null,
            })
            .OfType<Guid>()
            .ToHashSet();

        // A single timestamp is used for the whole pass, so every draft is judged against the same
        // moment.
        var now = m_clock.GetUtcNow();

        foreach (var draft in ahead.Where(draft => IsDue(draft, queued, now)))
        {
            await m_drafts.QueueServerCopyAsync(draft.Id, draft.AccountId, cancellationToken);

            m_logger.LogDebug(
                "Queued the server copy of draft {DraftId} at revision {Revision}, its last copy from {CopyAt}",
                draft.Id,
                draft.Revision,
                draft.ServerCopyAt
            );
        }
    }

    async Task RunAsync(PeriodicTimer timer, CancellationToken stop)
    {
        using (timer)
        {
            try
            {
                // When stop is cancelled, WaitForNextTickAsync throws OperationCanceledException,
                // which the catch below treats as the normal end of the loop.
                while (await timer.WaitForNextTickAsync(stop))
                    await TickLoggedAsync(stop);
            }
            catch (OperationCanceledException) { }
        }
    }

    async Task TickLoggedAsync(CancellationToken stop)
    {
        try
        {
            // Catching every other failure keeps one bad tick, such as a database error, from
            // ending the loop.
            await TickAsync(stop);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            m_logger.LogWarning(exception, "Queuing the drafts' server copies failed");
        }
    }

    /// <summary>
    /// Whether the draft needs a queued copy write: no write for it already pending, its
    /// current revision not refused a server copy, and its last copy older than
    /// <see cref="CopyInterval"/>. A draft never copied is due at once.
    /// </summary>
    static bool IsDue(LocalDraft draft, IReadOnlySet<Guid> queued, DateTimeOffset now)
    {
        // A draft that already has a pending write is skipped, so it never gets a second one
        // queued.
        if (queued.Contains(draft.Id))
            return false;

        // A refusal blocks only the revision it was recorded for; once the draft moves to a new
        // revision, it is considered again.
        if (
            draft.ServerCopyRefusedRevision is { } refusedRevision
            && refusedRevision == draft.Revision
        )
            return false;

        if (draft.ServerCopyAt is not { } copiedAt)
            return true;

        // Example: a copy made 59 seconds ago is not due yet, while one made 60 seconds ago is
        // due, because the comparison is at least CopyInterval.
        return now - copiedAt >= CopyInterval;
    }
}
