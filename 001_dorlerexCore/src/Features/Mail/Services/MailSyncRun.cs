/*
 * Wraps an injected sync-all delegate so that one run at a time is current. Each RunAsync goes
 * through m_runs, is tracked as background work, and returns Completed or Superseded. Every run,
 * however it ends, schedules a heap reclaim measured from a mark taken at its start and then
 * raises Finished.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Diagnostics;
using dorlerex.Core.Common.Sync;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

// One synchronising run of the whole account set at a time.
//
// Running it twice at once does the work on both, but only the later one ever reaches the place its
// result is put: each starting cancels the one before it, and a sync can return what it already has
// rather than fail when it is cancelled, so cancellation is not something a result can be trusted to
// mean. Doing the work and owning its outcome are different jobs; `MailSyncPass` is the second.

public sealed class MailSyncRun
{
    readonly Func<CancellationToken, Task<IReadOnlyList<AccountSyncResult>>> m_syncAll;
    readonly BackgroundWork m_background;
    readonly ILogger<MailSyncRun> m_logger;
    readonly LatestOnly m_runs = new();

    public MailSyncRun(
        Func<CancellationToken, Task<IReadOnlyList<AccountSyncResult>>> syncAll,
        BackgroundWork background,
        ILogger<MailSyncRun> logger)
    {
        m_syncAll = syncAll;
        m_background = background;
        m_logger = logger;
    }

    public event Action? Finished;

    // Runs `then` with the results under the run's own cancellation while this run is still the latest.
    // A run since superseded ends as `Superseded` quietly, because the one that superseded it has
    // started and carries the result that matters.
    public async Task<MailSyncOutcome> RunAsync(Func<IReadOnlyList<AccountSyncResult>, CancellationToken, Task>? then, CancellationToken cancellationToken = default)
    {
        var mark = MemoryReport.Mark();
        IReadOnlyList<AccountSyncResult>? results = null;
        try
        {
            var ran = await m_background.Track(m_runs.RunAsync(async token =>
            {
                // The linked source stops the sync when either the token m_runs passes in or the
                // caller's token is cancelled, and then receives the same token.
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(token, cancellationToken);
                results = await m_syncAll(stop.Token);
                if (then != null && !token.IsCancellationRequested)
                {
                    await then(results, stop.Token);
                }
            }));
            // results stays null unless m_syncAll returned, so a run is Completed only when Track
            // yields true and results were produced.
            return ran && results != null
                ? new MailSyncOutcome.Completed(results)
                : new MailSyncOutcome.Superseded();
        }
        finally
        {
            // The reclaim is handed to m_background rather than awaited, and Finished fires on
            // every exit, including superseded runs and exceptions.
            m_background.Hold(MemoryReport.ReclaimAsync(m_logger, "a sync", mark), "the heap after a sync");
            Finished?.Invoke();
        }
    }

    public void Cancel()
    {
        m_runs.Cancel();
    }
}
