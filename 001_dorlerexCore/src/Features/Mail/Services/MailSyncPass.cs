/*
 * Drives one MailSyncRun, hands each set of results to the arrival feed, and records in SyncStatus
 * whether the run completed, was superseded or failed.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Sync;

namespace dorlerex.Core.Features.Mail.Services;

// One synchronising run as the process sees it: the passes it drives, the event it announces each one
// through, and the status it records of them.

public sealed class MailSyncPass
{
    readonly MailSyncRun m_run;
    readonly ArrivalFeed m_arrivals;
    readonly SyncStatus m_status;

    public MailSyncPass(MailSyncRun run, ArrivalFeed arrivals, SyncStatus status)
    {
        m_run = run;
        m_arrivals = arrivals;
        m_status = status;
    }

    public async Task<MailSyncOutcome> RunAsync(CancellationToken cancellationToken = default)
    {
        using var activity = m_status.Begin();
        try
        {
            // The announcement ignores the token and completes synchronously, so it neither delays
            // nor cancels the run.
            var outcome = await m_run.RunAsync(
                (results, _) =>
                {
                    m_arrivals.Announce(results);
                    return Task.CompletedTask;
                },
                cancellationToken);
            if (outcome is MailSyncOutcome.Completed completed)
            {
                // A completed run still records failure text built from its per-account results,
                // since single accounts can fail inside it.
                m_status.Record(SyncOutcome.Completed, SyncFailureText.ForAccounts(completed.Results));
            }
            else
            {
                m_status.Record(SyncOutcome.Superseded, null);
            }
            return outcome;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as Superseded, not Failed, and then rethrown to the caller.
            m_status.Record(SyncOutcome.Superseded, null);
            throw;
        }
        catch (Exception e)
        {
            // The passes carry their own results, which may have failed individually; this is one that
            // did not run at all.
            m_status.Record(SyncOutcome.Failed, Common.Notifications.FailureText.Quoting("Synchronisieren fehlgeschlagen", e.Message));
            throw;
        }
    }
}
