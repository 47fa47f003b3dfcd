/*
 * Runs queued mail changes out to their accounts. A supervising run wakes on queue changes and
 * finished syncs, starts one loop per account that has carriable rows, and wakes every loop. Each
 * loop snapshots the queue, sends its account's next due row, or sleeps until the next one falls
 * due. Every queue change that settles a row passes one gate, which recounts what is in flight and
 * reports done and total to the status. Outcomes are raised as events, and Start must run before
 * anything is sent; StopAsync unhooks, cancels, and waits for the run, which waits for its account
 * loops.
 */
using dorlerex.Core.Common.Sync;
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data.Entities;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace dorlerex.Core.Features.Mail.Services;

/* Sends the queued changes when they are due and tells listeners what came of them. Each account has its own
loop, so a change that fails only holds up its own account, and no two things send to the same account at
once. */
public sealed class WriteWorker : IAsyncDisposable {

    private readonly PendingWrites m_queue;
    private readonly PendingWriteCarrier m_carrier;
    private readonly MailSyncRun m_syncRuns;
    private readonly AccountHealth m_health;
    private readonly SyncStatus m_status;
    /// <summary>
    /// Supplies every current time and drives every wait's timer, so all scheduling follows this
    /// one clock.
    /// </summary>
    private readonly TimeProvider m_clock;
    private readonly ILogger<WriteWorker> m_logger;
    /* How many changes have settled since nothing was last being sent, for the progress reported to the
    status. */
    private int m_writesDone;
    /// <summary>
    /// Set to 1 by OnSyncFinished and read-and-cleared by SuperviseAsync through Interlocked, so a
    /// sync finishing mid-round is kept for the next round rather than lost.
    /// </summary>
    private int m_syncFinished;
    /// <summary>
    /// Non-null only between Start and StopAsync; its token is shared by the run and every account
    /// loop.
    /// </summary>
    private CancellationTokenSource? m_stop;
    /// <summary>
    /// Non-null while running, which is what makes a second Start do nothing.
    /// </summary>
    private Task? m_run;

    /* A wake nobody needs again until someone asks: it holds one and ignores the rest, so the run loop never
    collects more than one "look again" at once. */
    private readonly Channel<bool> m_wake = NewWake();
    /* The accounts already reported as waiting for sign-in, so the report is made once until a change of
    theirs lands. */
    private readonly HashSet<int> m_signInSaid = [];
    /* One loop per account with changes standing; its channel is how the run loop tells it to look again
    rather than wait out its timer. */
    private readonly Dictionary<int, AccountLoop> m_accounts = [];
    /* Two accounts' loops finishing at once would each add to the count they had read. */
    private readonly SemaphoreSlim m_countGate = new(1, 1);

    private static Channel<bool> NewWake()
        => Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });

    public WriteWorker(PendingWrites queue, PendingWriteCarrier carrier, MailSyncRun syncRuns,
                       AccountHealth health, SyncStatus status, TimeProvider clock,
                       ILogger<WriteWorker> logger) {
        m_queue = queue;
        m_carrier = carrier;
        m_syncRuns = syncRuns;
        m_health = health;
        m_status = status;
        m_clock = clock;
        m_logger = logger;
    }

    /// <summary>
    /// The string is the message passed on to listeners; it is null for rows taken back because
    /// another row landed.
    /// </summary>
    public event Action<int, IPendingWritePayload, string?>? WriteTakenBack;
    public event Action<int, IPendingWritePayload>? WriteLanded;
    /// <summary>
    /// The string is the exception message when the send threw, otherwise the refusal's reason.
    /// </summary>
    public event Action<int, IPendingWritePayload, string>? WriteDeferred;
    public event Action<int>? WritesWaitForSignIn;
    /// <summary>
    /// Carries the account and the landed outcome's InBothAccounts, raised only when that count is
    /// above zero.
    /// </summary>
    public event Action<int, int>? UndoLeftInBothAccounts;

    private void OnQueueChanged(PendingWriteUpdate update) {
        // Any queue change only asks for another look; the one-slot wake folds a burst of changes
        // into a single round.
        m_wake.Writer.TryWrite(true);
    }

    private void OnSyncFinished() {
        // Set before waking so the round this wake starts already sees the flag.
        Interlocked.Exchange(ref m_syncFinished, 1);
        m_wake.Writer.TryWrite(true);
    }

    /* Sets the run going on its own task. The run begins by handing back anything a crash left being sent. */
    public void Start() {
        if (m_run is not null) {
            return;
        }
        // Subscribed before the run begins, so a change made during crash recovery still leaves a
        // wake waiting.
        m_queue.Changed += OnQueueChanged;
        m_syncRuns.Finished += OnSyncFinished;
        m_stop = new CancellationTokenSource();
        // The token is copied out so the run keeps it after StopAsync disposes and clears m_stop.
        var stop = m_stop.Token;
        m_run = Task.Run(() => RunAsync(stop), CancellationToken.None);
    }

    /* Cancels the run and waits for it, bounded by the caller's token. Safe to call again, and the worker can
    be started afresh afterwards. */
    public async Task StopAsync(CancellationToken cancellationToken = default) {
        if (m_stop is null) {
            return;
        }
        // Unhooked first so no new wakes arrive once cancellation starts.
        m_queue.Changed -= OnQueueChanged;
        m_syncRuns.Finished -= OnSyncFinished;
        await m_stop.CancelAsync();
        if (m_run is not null) {
            await m_run.WaitAsync(cancellationToken);
        }
        m_stop.Dispose();
        m_stop = null;
        m_run = null;
    }

    public ValueTask DisposeAsync()
        => new(StopAsync());

    /* The run only starts and wakes the account loops; each account's loop alone decides what that account
    sends next. */
    private async Task RunAsync(CancellationToken stop) {
        m_logger.LogInformation("Write worker started");
        // Recovery runs once per run, but is tried again next round if it threw, since the flag is
        // set only after both steps succeed.
        var returned = false;
        while(!stop.IsCancellationRequested) {
            try {
                if(!returned) {
                    // Rows left mid-send are put back first, so the account loops can pick them up
                    // again.
                    await m_queue.ReturnSendingAsync(stop);
                    await NoteSignInWaitsAsync(stop);
                    returned = true;
                }
                await SuperviseAsync(stop);
                // Sleeps until the next queue change, finished sync or stop; one wake covers any
                // number of signals.
                await m_wake.Reader.ReadAsync(stop);
            } catch(OperationCanceledException) when(stop.IsCancellationRequested) {
                break;

            } catch(Exception ex) {
                m_logger.LogWarning(ex, "The write worker's round failed");
                await PauseAsync(m_wake.Reader, stop);
            }
        }

        // Account loops share the stop token and end on their own; waiting here keeps the run from
        // finishing while a loop is still handling a send.
        await Task.WhenAll(m_accounts.Values.Select(loop => loop.Run));
        m_accounts.Clear();
        // Progress goes back to zero so a later start reports from nothing.
        m_writesDone = 0;
        m_status.NoteWrites(0, 0);
        m_logger.LogInformation("Write worker stopped");
    }

    /* Looks at what is standing and keeps a loop running per account with something to send, so no account
    waits behind another's queue and no two things send to the same account at once. */
    private async Task SuperviseAsync(CancellationToken stop) {
        var rows = await m_queue.SnapshotAsync(stop);
        if(Interlocked.Exchange(ref m_syncFinished, 0) == 1) {
            /* A sync that reached an account shows it can be reached again, so its held changes may go. */
            foreach(var accountId in rows.Select(row => row.AccountId).Distinct()) {
                if(m_health.Of(accountId).Reach == AccountReach.Reached) {
                    await m_queue.ResumeAsync(accountId, stop);
                }
            }
        }
        // A change that settles nothing, made only to recount what is in flight and refresh the
        // status, which drops to 0 of 0 once nothing is being sent.
        await CountedAsync(() => Task.CompletedTask, 0);
        // Only kinds the carrier carries get a loop. Loops are never removed during a run, so an
        // idle account's loop just sleeps until woken.
        foreach(var accountId in rows.Where(row => PendingWriteCarrier.Carries(row.Payload.Kind)).Select(row => row.AccountId).Distinct()) {
            if(m_accounts.ContainsKey(accountId)) {
                continue;
            }
            var wake = NewWake();
            // Started with CancellationToken.None so the task always starts and ends only through
            // the stop token inside its own loop.
            var loop = Task.Run(() => RunAccountAsync(accountId, wake.Reader, stop), CancellationToken.None);
            m_accounts[accountId] = new AccountLoop(wake, loop);
        }
        // Every loop is woken, new ones included, because any queue change may make any account's
        // row due.
        foreach(var loop in m_accounts.Values) {
            loop.Wake.Writer.TryWrite(true);
        }
    }

    /* One account's loop: sends whatever is due next, one at a time, and otherwise sleeps until the next
    change falls due or it is woken. */
    private async Task RunAccountAsync(int accountId, ChannelReader<bool> wake, CancellationToken stop) {
        while(!stop.IsCancellationRequested) {
            try {
                // Each pass reads a fresh snapshot, since sends and other loops change the queue
                // between passes.
                var rows = await m_queue.SnapshotAsync(stop);
                var now = m_clock.GetUtcNow();
                var next = PendingWriteOrder.Next(rows, accountId, PendingWriteCarrier.Carries, now);
                if(next is not null) {
                    await SendAsync(next, stop);
                    // After a send it looks again at once rather than sleeping, so a backlog
                    // drains one row after another.
                    continue;
                }
                // With nothing due now, it sleeps until the earliest of this account's carriable
                // rows is due; a null due means sleep until woken or stopped.
                var due = PendingWriteOrder.NextDue(rows.Where(row => row.AccountId == accountId).ToList(), PendingWriteCarrier.Carries, now);
                await WaitAsync(wake, due, stop);
            } catch(OperationCanceledException) when(stop.IsCancellationRequested) {
                break;
            } catch(Exception ex) {
                m_logger.LogWarning(ex, "The write loop of account {AccountId} failed", accountId);
                await PauseAsync(wake, stop);
            }
        }
    }

    /* Takes the row up, carries it out and deals with the result by its kind of failure: a passing one is tried
    again later, a lasting one is taken back, and a failed sign-in holds the account's changes. */
    private async Task SendAsync(PendingWriteRow row, CancellationToken stop) {
        // Taking up settles nothing; null means the row could no longer be taken up, so there is
        // nothing to send.
        PendingWriteRow? taken = await CountedAsync(() => m_queue.TakeUpAsync(row.Id, stop), _ => 0);
        if(taken is null) {
            return;
        }
        string? said = null;
        WriteOutcome outcome;
        try {
            // CancellationToken.None means stopping the worker never cuts off a send already under
            // way, so its result is always recorded.
            outcome = await m_carrier.CarryOutAsync(taken, CancellationToken.None);
        } catch(Exception e) {
            // The stored reason carries the exception type and message, while listeners get only
            // the message through said.
            var refusal = new WriteRefusal(WriteFailureRule.KindOf(e), e.GetType().Name + ": " + e.Message);
            outcome = new WriteOutcome.Refused(refusal);
            said = e.Message;
            m_logger.LogWarning(e, "Row {RowId} ({Kind}) failed with {Type}: {Failure}", taken.Id, taken.Payload.Kind, e.GetType().FullName, refusal.Kind);
        }
        switch(outcome) {

        case WriteOutcome.Landed landed:
            await LandedAsync(taken, landed);
            break;

        case WriteOutcome.Refused { Refusal: { Kind: WriteFailureKind.Passing } passing }:
            // said is null for refusals that did not throw, so listeners then get the refusal's
            // own reason.
            await RetryLaterAsync(taken, passing.Reason, said ?? passing.Reason);
            break;

        case WriteOutcome.Refused { Refusal: { Kind: WriteFailureKind.Lasting } lasting }:
            await TakeBackAsync(taken, lasting.Reason, said ?? lasting.Reason);
            break;

        case WriteOutcome.Refused { Refusal: { Kind: WriteFailureKind.SignIn } signIn }:
            await HoldForSignInAsync(taken, signIn.Reason);
            break;
        }
    }

    private async Task LandedAsync(PendingWriteRow taken, WriteOutcome.Landed landed) {
        var standsAt = landed.StandsAt;
        // The landed row plus every row taken back with it count as settled: a landing that takes
        // back two others adds 3 to the done count.
        var takenBack = await CountedAsync(() => m_queue.RemoveLandedAsync(taken.Id, standsAt, CancellationToken.None), rows => 1 + rows.Count);
        lock(m_signInSaid) {
            // A landing shows the account signs in again, so its next failed sign-in is reported
            // anew.
            m_signInSaid.Remove(taken.AccountId);
        }
        m_logger.LogInformation("Row {RowId} ({Kind}) landed, its message at {StandsAt}, {TakenBack} row(s) taken back", taken.Id, taken.Payload.Kind, standsAt?.Subject, takenBack.Count);
        WriteLanded?.Invoke(taken.AccountId, taken.Payload);
        foreach(var sibling in takenBack) {
            WriteTakenBack?.Invoke(sibling.AccountId, sibling.Payload, null);
        }
        if(landed.InBothAccounts > 0) {
            UndoLeftInBothAccounts?.Invoke(taken.AccountId, landed.InBothAccounts);
        }
    }

    private async Task RetryLaterAsync(PendingWriteRow taken, string reason, string said) {
        var attempts = taken.Attempts + 1;
        // Attempts is the count after this failure: a row at 0 attempts becomes 1 and waits
        // RetrySchedule.After(1) from now.
        var next = m_clock.GetUtcNow() + RetrySchedule.After(attempts);
        // Settles nothing, as the row stays in the queue to be tried again.
        await CountedAsync(() => m_queue.RetryLaterAsync(taken.Id, next, reason, CancellationToken.None), 0);
        m_logger.LogInformation("Row {RowId} ({Kind}) failed {Attempts} time(s), tried again at {NextAttempt}: {Reason}", taken.Id, taken.Payload.Kind, attempts, next, reason);
        WriteDeferred?.Invoke(taken.AccountId, taken.Payload, said);
    }

    private async Task TakeBackAsync(PendingWriteRow taken, string reason, string? said) {
        // Every row the refusal takes back counts as settled.
        var refused = await CountedAsync(() => m_queue.TakeBackRefusedAsync(taken.Id, CancellationToken.None), rows => rows.Count);
        m_logger.LogWarning("Row {RowId} ({Kind}) refused for good, {Count} row(s) taken back: {Reason}", taken.Id, taken.Payload.Kind, refused.Count, reason);
        // The failed row is always reported; rows taken back with it are reported unless they are
        // MoveUndoWrite rows.
        foreach(var row in refused.Where(row => row.Id == taken.Id || row.Payload is not MoveUndoWrite)) {
            WriteTakenBack?.Invoke(row.AccountId, row.Payload, said);
        }
    }

    private async Task HoldForSignInAsync(PendingWriteRow taken, string reason) {

        /* The whole account's changes, the failed one among them, wait until the account can sign in again. */
        var heldNow = await m_queue.SnapshotAsync(CancellationToken.None);
        // The failed row is included whatever its state, and Distinct keeps it listed once if the
        // filter already caught it.
        var rowIds = heldNow.Where(row => row.AccountId == taken.AccountId && (row.State is PendingWriteState.Waiting or PendingWriteState.Held) && PendingWriteCarrier.Carries(row.Payload.Kind)).Select(row => row.Id).Append(taken.Id).Distinct().ToList();
        // Holding settles nothing; the rows stay queued.
        await CountedAsync(() => m_queue.HoldForSignInAsync(rowIds, CancellationToken.None), 0);
        m_logger.LogWarning("Account {AccountId}'s sign-in failed, {Count} row(s) wait for it: {Reason}", taken.AccountId, rowIds.Count, reason);
        bool firstTime;
        lock(m_signInSaid) {
            // Add returns false for an account already reported, so each wait is announced once
            // until a landing clears it; the lock is there because several account loops reach
            // this point concurrently.
            firstTime = m_signInSaid.Add(taken.AccountId);
        }
        if(firstTime) {
            WritesWaitForSignIn?.Invoke(taken.AccountId);
        }
    }

    /* Runs a change under the gate, then counts what is still being sent and reports the progress, so two
    loops finishing at once cannot each add to the count they had read. */
    private async Task<T> CountedAsync<T>(Func<Task<T>> change, Func<T, int> settled) {
        // The gate is taken without a token, so a report under way is never abandoned halfway.
        await m_countGate.WaitAsync(CancellationToken.None);
        try {
            var answer = await change();
            // The recount reads a fresh snapshot after the change, under the same gate, so it
            // already reflects that change.
            var sending = PendingWriteOrder.BeingSent(await m_queue.SnapshotAsync(CancellationToken.None), PendingWriteCarrier.Carries, m_clock.GetUtcNow()).Count;
            // Done resets whenever nothing is in flight: with 2 done, a change settling 1 while 3
            // are still sending reports 3 of 6; once sending reaches 0 it reports 0 of 0.
            m_writesDone = sending == 0 ? 0 : m_writesDone + settled(answer);
            m_status.NoteWrites(m_writesDone, sending == 0 ? 0 : m_writesDone + sending);
            return answer;
        } finally {
            m_countGate.Release();
        }
    }

    /// <summary>
    /// For changes with no result, the fixed settled value is what gets counted.
    /// </summary>
    private Task CountedAsync(Func<Task> change, int settled)
        => CountedAsync(async () => {
            await change();

            return settled;

        }, count => count);

    /* Accounts already waiting for sign-in when the run begins were reported before, so they are not reported
    again. */
    private async Task NoteSignInWaitsAsync(CancellationToken stop) {
        var rows = await m_queue.SnapshotAsync(stop);
        lock(m_signInSaid) {
            // Marked as already reported without raising WritesWaitForSignIn.
            foreach(var account in rows.Where(row => row.State is PendingWriteState.AwaitingSignIn).Select(row => row.AccountId)) {
                m_signInSaid.Add(account);
            }
        }
    }

    /* Sleeps until a wake, until a wait's own moment arrives, or until stopped, whichever comes first. */
    private async Task WaitAsync(ChannelReader<bool> wake, DateTimeOffset? due, CancellationToken stop) {
        // The timer runs on m_clock's time; with no due moment the source never fires, so only a
        // wake or stop ends the wait.
        using var timer = due is { } end ? new CancellationTokenSource(Until(end), m_clock) : new CancellationTokenSource();
        using var either = CancellationTokenSource.CreateLinkedTokenSource(stop, timer.Token);
        // A moment already reached ends the wait at once without reading, so any pending wake
        // stays for the next wait.
        if(due is { } moment && Until(moment) == TimeSpan.Zero) {
            return;
        }
        try {
            await wake.ReadAsync(either.Token);
        } catch(OperationCanceledException) {
            /* Whichever ended this wait is noticed where the loop goes to decide again. */
        }
    }

    /* Stands aside for one retry beat after a failed round, so a read that keeps failing cannot become a busy
    loop. */
    private Task PauseAsync(ChannelReader<bool> wake, CancellationToken stop)
        => WaitAsync(wake, m_clock.GetUtcNow() + RetrySchedule.After(1), stop);

    private TimeSpan Until(DateTimeOffset due) {
        // Clamped because a past moment gives a negative span: due 5 seconds ago yields
        // TimeSpan.Zero.
        var wait = due - m_clock.GetUtcNow();
        return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
    }

    /// <summary>
    /// The loop's own one-slot wake, which drops extra writes, and its task, awaited when the run
    /// ends.
    /// </summary>
    private sealed record AccountLoop(Channel<bool> Wake, Task Run);
}
