/*
 * Takes a pressed answer to a meeting invitation, shows it at once to listeners of Changed, then
 * sends it to the calendar one delivery at a time and settles it as confirmed or rolled back.
 * AnswerAsync records the answer in InFlight and raises Applied, starts looking up its target
 * events straight away, and queues DeliverAsync behind earlier answers. DeliverAsync skips a
 * repeat or delivers within the budget, then Settle raises the final change and completes the task
 * the caller awaits. A confirmed answer with the Following scope keeps its flight held and passes
 * the later occurrences to FollowingAnswers on the thread pool. Every raise of Changed here
 * happens while m_state is held, so listeners see changes in one order.
 */
#nullable enable annotations

using System.Collections.ObjectModel;
using dorlerex.Core.Common.Async;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Turns pressing an answer into a change the people looking at an invitation see: applied, then
/// confirmed — or put back with what is actually stored when the answer did not go through.
/// </summary>
public sealed class InvitationAnswerFlow
{
    /// <summary>
    /// The longest an answer waits for the calendar before it is called off.
    /// </summary>
    public static readonly TimeSpan DeliveryBudget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Every read and write of the calendar goes through this route: finding target events, reading
    /// what they hold, delivering, and resolving later occurrences.
    /// </summary>
    private readonly IInvitationAnswerRoute m_route;
    private readonly ILogger<InvitationAnswerFlow> m_logger;
    /// <summary>
    /// Answers the later occurrences of a series once an answer with the Following scope is
    /// confirmed.
    /// </summary>
    private readonly FollowingAnswers m_following;
    /// <summary>
    /// Takes the delivery and follow-up tasks, each with a label, so they are not left unobserved
    /// after AnswerAsync returns.
    /// </summary>
    private readonly BackgroundWork m_background;
    private readonly TimeSpan m_budget;

    /// <summary>
    /// One at a time: the next delivery waits behind the one already going out, in the order the
    /// answers were pressed.
    /// </summary>
    private readonly SerialQueue m_deliveries;
    /// <summary>
    /// Cancelled only by StopFollowingAnswersAsync, and reaches only the follow-up work, never a
    /// delivery already queued.
    /// </summary>
    private readonly CancellationTokenSource m_stopping = new();
    /// <summary>
    /// Guards InFlight and the raising of Changed and AnsweredOnlyAtGoogle, so a change is raised
    /// in the same step as the state it reports.
    /// </summary>
    private readonly Lock m_state = new();

    /// <inheritdoc cref="Calendar.AnswersInFlight"/>
    public AnswersInFlight InFlight { get; } = new();

    /// <param name="budget">the longest an answer waits for the calendar</param>
    /// <param name="queueLogger">the log of the delivery queue</param>
    public InvitationAnswerFlow(
        IInvitationAnswerRoute route,
        FollowingAnswers following,
        TimeSpan budget,
        BackgroundWork background,
        ILogger<SerialQueue> queueLogger,
        ILogger<InvitationAnswerFlow> logger)
    {
        // A zero budget would cancel every delivery before it begins, so zero and negative budgets
        // are refused here.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(budget, TimeSpan.Zero);

        m_route = route;
        m_following = following;
        m_budget = budget;
        m_background = background;
        // The queue belongs to this instance, so the one-at-a-time order holds only among answers
        // pressed through the same flow.
        m_deliveries = new SerialQueue(queueLogger);
        m_logger = logger;
    }

    /// <summary>
    /// Something changed about an answer that is being, or has been, made.
    /// </summary>
    public event Action<AnswerChange>? Changed;

    /// <summary>
    /// An answer touched the live calendar directly and nothing made in Trebuchet remains to
    /// settle — so the card has to be asked again for the Google copy to show.
    /// </summary>
    public event Action? AnsweredOnlyAtGoogle;

    /// <summary>
    /// Stops following every answer in the background.
    /// </summary>
    public Task StopFollowingAnswersAsync() => m_stopping.CancelAsync();

    /// <summary>
    /// The answer to <paramref name="meeting"/> as the calendar holds it, with the meeting it was
    /// found on. An answer pressed in the app that is still in flight is given instead, so the card
    /// shows it at once rather than after the calendar says so.
    /// </summary>
    public async Task<(MeetingKey? Key, KnownAnswer Known)> KnownAsync(
        int accountId, Invitation meeting, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(meeting);

        MeetingKey? key;
        KnownAnswer known;

        // A failed read is logged and treated as nothing known, so the card still gets a key and
        // can show an in-flight answer; cancellation still propagates to the caller.
        try
        {
            (key, known) = await m_route.KnownAsync(
                accountId,
                meeting,
                DateTimeOffset.Now,
                cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            m_logger.LogError(ex, "Reading the answer to meeting {Uid} failed", meeting.Uid);

            // The key is rebuilt from the account and the meeting so the in-flight lookup below
            // works even when the read failed.
            key = MeetingKey.Of(accountId, meeting);
            known = KnownAnswer.Nothing;
        }

        // A pressed answer wins over the stored one: stored Declined with Accepted still in flight
        // returns Given(Accepted) under the same key.
        return key is not null && InFlight.For(key) is { } pressed
            ? (key, KnownAnswer.Given(pressed))
            : (key, known);
    }

    /// <summary>
    /// Answers <paramref name="request"/>: applied now, and either confirmed or put back once the
    /// calendar has spoken.
    /// </summary>
    public Task AnswerAsync(AnswerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only the three answers a person can press are taken; any other value throws before
        // InFlight or any listener is touched.
        if (request.Answer is not
            (InvitationAnswer.Accepted or InvitationAnswer.Declined or InvitationAnswer.Tentative))
        {
            throw new ArgumentOutOfRangeException(nameof(request), request.Answer,
                "Not an answer a person can give.");
        }

        // Empty for an answer from a message; for a stored event it is that single id, so the
        // Applied change already shows on it.
        var eventIds = OriginEvents(request.Origin);

        long number;

        lock (m_state)
        {
            // The number returned identifies this answer in every later change, log line and
            // InFlight call.
            number = InFlight.Begin(
                request.Key,
                IsReaders(request.Origin),
                eventIds,
                request.Answer);

            m_logger.LogInformation(
                "Pressed answer {Request}: {Answer} to meeting {Uid} ({Occurrence:o}) from {Origin}, {Scope}",
                number,
                request.Answer,
                request.Key?.Uid,
                OccurrenceOf(request.Key),
                PressedFrom(request.Origin),
                ScopeOf(request.Scope));

            // Raised inside the lock, so no other change can come between Begin and this Applied
            // change; Carrying drops duplicate ids so building its dictionary cannot throw.
            Raise(number, AnswerPhase.Applied, request,
                Carrying(eventIds, request.Answer), toast: null);
        }

        // Continuations run asynchronously, so the caller's code does not run inline on the
        // delivery path when Settle completes this.
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Looked up while earlier answers are still going out.
        var targeted = TargetAsync(number, request);

        // Delivered behind every answer pressed before it.
        m_background.Hold(
            m_deliveries.EnqueueAsync(() => DeliverAsync(number, request, targeted, settled)),
            "an answer to an invitation");

        // Completed by Settle with success even when the answer was rolled back; the outcome
        // reaches callers only through Changed.
        return settled.Task;
    }

    /// <summary>
    /// Finds the events the answer goes to and shows the answer on them at once.
    /// </summary>
    private async Task<AnswerTarget?> TargetAsync(long number, AnswerRequest request)
    {
        // Called with no token, so nothing here cancels the lookup; the delivery waits for it,
        // within its budget, before its first stage.
        var target = await m_route.FindAsync(request, default);

        using var state = m_state.EnterScope();

        // With no target found the list is empty and no change is raised.
        var eventIds = target is not null ? InFlight.Target(number, target.EventIds) : [];

        // Only ids that InFlight.Target returns are raised again, so a lookup that yields none
        // sends no repeat Applied.
        if (eventIds.Count > 0)
        {
            Raise(number, AnswerPhase.Applied, request, Carrying(eventIds, request.Answer), null);
        }

        return target;
    }

    /// <summary>
    /// Goes out and either confirms the answer or puts it back.
    /// </summary>
    private async Task DeliverAsync(
        long number,
        AnswerRequest request,
        Task<AnswerTarget?> targeted,
        TaskCompletionSource settled)
    {
        // Handed to the route during delivery; it names the running stage and renders the timings
        // for the logs.
        var stages = new DeliveryStages();

        // Runs out from here; the token is observed between stages, and the flight is still
        // settled with what the calendar actually holds.
        using var budget = new CancellationTokenSource(m_budget);

        // Kept outside the try so a rollback can still read back the events that were found before
        // the failure.
        AnswerTarget? target = null;
        // Set only for a repeat, whose truth was just read; Settle then uses it without reading
        // the events again.
        IReadOnlyDictionary<int, InvitationAnswer>? refusedOn = null;
        Settlement settlement;

        try
        {
            // Always yields and resumes without the captured context; a fault from the lookup
            // lands in the general catch and rolls the answer back.
            target = await targeted.WaitAsync(budget.Token)
                .ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

            // WaitAsync makes the budget apply even if the route does not observe the token; with
            // no target there is nothing stored to read.
            var truth = target is null
                ? ReadOnlyDictionary<int, InvitationAnswer>.Empty
                : await m_route.TruthAsync(target, budget.Token).WaitAsync(budget.Token);

            // A repeat of what the stored events already hold is not sent again.
            if (AnswerRepeatRule.Holds(request.Answer, request.Shown, target, truth)
                && InvitationLabels.AlreadyGiven(request.Answer) is { } kept)
            {
                m_logger.LogInformation(
                    "Answer {Request} repeats what {EventCount} stored event(s) hold; nothing sent",
                    number,
                    truth.Count);

                refusedOn = truth;

                // A repeat settles as RolledBack with the already-given label, and the events fall
                // back to what they hold: stored Accepted with Accepted pressed leaves Accepted
                // showing.
                settlement = new Settlement(AnswerPhase.RolledBack, "AlreadyGiven", kept, false);
            }
            else
            {
                // The delivery itself is bounded by the same budget that covers the truth read
                // above.
                var delivery = await m_route.DeliverAsync(request, target, stages, budget.Token)
                    .WaitAsync(budget.Token);

                var outcome = delivery.Outcome;

                // Closes the stages before they are rendered into the log line below.
                stages.End();

                // Without a Google part the exception counts log as zero and exceptions-read logs
                // as true.
                m_logger.LogInformation(
                    "Delivered answer {Request} as {Outcome} in {Stages}; series exceptions read {ExceptionsRead}, {ExceptionsWritten} written, {ExceptionsHolding} holding, {ExceptionsFailed} failed (pool thread {OnPool})",
                    number,
                    outcome,
                    stages.Render(),
                    delivery.Google?.ExceptionsRead ?? true,
                    delivery.Google?.ExceptionsWritten.Count ?? 0,
                    delivery.Google?.ExceptionsHolding.Count ?? 0,
                    delivery.Google?.ExceptionsFailed.Count ?? 0,
                    Thread.CurrentThread.IsThreadPoolThread);

                // Only AppliedToReaders and ByMail keep the answer; every other outcome rolls back
                // with the NotSent label for that outcome.
                var confirmed = IsDelivered(outcome);

                settlement = new Settlement(
                    confirmed ? AnswerPhase.Confirmed : AnswerPhase.RolledBack,
                    outcome.ToString(),
                    confirmed
                        ? InvitationLabels.Confirmation(request.Answer)
                        : InvitationLabels.NotSent(outcome),

                    // An answer made with nothing Trebuchet wrote of it to settle is one Google
                    // holds alone, so what the card is drawn from has to be asked again.
                    AnsweredLive(outcome, target));
            }
        }
        catch (OperationCanceledException) when (budget.IsCancellationRequested)
        {
            // Taken only when the budget ran out; a cancellation from elsewhere falls to the
            // general catch and is reported as Failed.
            m_logger.LogWarning(
                "Answer {Request} gave up after {Budget} in stage {Stage}; {Stages}",
                number,
                m_budget,
                stages.Running ?? "none begun",
                stages.Render());

            // A fixed message asking the person to check the connection and try again; no calendar
            // follow-up is wanted.
            settlement = new Settlement(
                AnswerPhase.RolledBack,
                "TookTooLong",
                "Die Antwort kam nicht durch. Bitte prüfe die Verbindung und versuche es noch einmal.",
                false);
        }
        catch (Exception ex)
        {
            // Catches every other failure, including a failed target lookup and a cancellation not
            // caused by the budget.
            m_logger.LogError(ex, "Answer {Request} as {Answer} failed", number, request.Answer);

            settlement = new Settlement(
                AnswerPhase.RolledBack, "Failed", InvitationLabels.Failure(ex.Message), false);
        }

        // What the stored events actually hold decides what is shown — read again after a
        // failure, so the card cannot stay on the answer that was not made.
        var after = refusedOn ?? (settlement.Phase == AnswerPhase.RolledBack && target is not null
            ? await TruthAsync(number, target)
            : ReadOnlyDictionary<int, InvitationAnswer>.Empty);

        // For a failed Accepted whose event 7 holds Tentative, after is {7: Tentative}; a
        // confirmed answer passes an empty map, since Settle shows the pressed answer on its
        // events.
        Settle(number, request, settlement, after, settled);
    }

    /// <summary>
    /// Reads back without a token, after the budget may have run out; a failure gives an empty map,
    /// so Settle falls back to the answer that was shown.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, InvitationAnswer>> TruthAsync(
        long number, AnswerTarget target)
    {
        try
        {
            return await m_route.TruthAsync(target, default);
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Reading back the events of answer {Request} failed", number);

            return ReadOnlyDictionary<int, InvitationAnswer>.Empty;
        }
    }

    private void Settle(
        long number,
        AnswerRequest request,
        Settlement settlement,
        IReadOnlyDictionary<int, InvitationAnswer> truth,
        TaskCompletionSource settled)
    {
        // Set only for a confirmed Following answer and then owned by the follow-up work, which
        // disposes it.
        var holds = (IDisposable?)null;

        try
        {
            lock (m_state)
            {
                // A confirmed answer to the following occurrences keeps the flight held until the
                // later occurrences have been followed.
                holds = settlement.Phase == AnswerPhase.Confirmed
                    && request.Scope == AnswerScope.Following
                    ? InFlight.Hold(number)
                    : null;

                // The event ids this answer was shown on; they all receive the final answer in the
                // change below.
                var eventIds = InFlight.Settle(number);

                // On rollback an event missing from truth goes back to request.Shown.Answer: truth
                // {3: Declined} with ids 3 and 5 and shown Tentative gives {3: Declined, 5:
                // Tentative}.
                var events = settlement.Phase == AnswerPhase.Confirmed
                    ? Carrying(eventIds, request.Answer)
                    : eventIds.ToDictionary(
                        eventId => eventId,
                        eventId => truth.GetValueOrDefault(eventId, request.Shown.Answer));

                Raise(number, settlement.Phase, request, events, settlement.Toast);

                m_logger.LogInformation(
                    "Settled answer {Request} as {Outcome}",
                    number,
                    settlement.Outcome);

                // Raised inside the lock right after the final change, so listeners ask the card
                // again only once the settlement is out.
                if (settlement.WantsCalendarFollow)
                {
                    AnsweredOnlyAtGoogle?.Invoke();
                }
            }
        }
        finally
        {
            // Outside the lock: the later occurrences are resolved and answered in the background.
            if (holds is not null)
            {
                // In finally, so the follow-up still starts and the hold is still handed on if
                // Settle or a listener throws after the hold was taken.
                StartFollowing(number, request, holds);
            }

            // Always reached, so the task returned by AnswerAsync completes even when a listener
            // throws.
            settled.TrySetResult();
        }
    }

    /// <summary>
    /// Runs on the thread pool rather than the caller's synchronization context, after the answer
    /// has settled.
    /// </summary>
    private void StartFollowing(long number, AnswerRequest request, IDisposable hold)
    {
        // Started with no token, so starting is never cancelled; stopping is seen inside through
        // m_stopping.
        m_background.Hold(
            Task.Run(() => FollowAsync(number, request, hold), default),
            "the later occurrences of an answer");
    }

    /// <summary>
    /// The hold is disposed on every path here that returns early, and otherwise handed to RunAsync
    /// together with InFlight.
    /// </summary>
    private async Task FollowAsync(long number, AnswerRequest request, IDisposable hold)
    {
        FollowingSeries? series;

        try
        {
            // The same stopping token reaches resolution and answering, so
            // StopFollowingAnswersAsync ends either one.
            series = await m_route.FollowingAsync(request, m_stopping.Token);

            if (series is null)
            {
                m_logger.LogWarning(
                    "The occurrence of answer {Request} is no longer found; " +
                    "no later occurrence is answered",
                    number);
            }
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == m_stopping.Token)
        {
            // Taken only when the stopping token caused it; any other cancellation is handled
            // below as a failure.
            hold.Dispose();

            // Stopped on the way out: the first occurrence was answered, the rest are left.
            // Checked before the general case of a failure below.
            m_logger.LogInformation(
                "Stopped the occurrences after answer {Request} on the way out, " +
                "before the series was resolved",
                number);

            return;
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Resolving the occurrences after answer {Request} failed", number);

            // A failure is handled the same way as a series that is no longer found.
            series = null;
        }

        if (series is null)
        {
            // The answer has been confirmed, but the later occurrences could not be resolved, so
            // only this one was answered.
            hold.Dispose();

            // Raised as Confirmed with no events, since the first answer stands; the fixed message
            // tells the person only this occurrence was answered.
            RaiseFollowing(new AnswerChange(
                number,
                AnswerPhase.Confirmed,
                request.Key,
                IsReaders(request.Origin),
                request.Answer,
                ReadOnlyDictionary<int, InvitationAnswer>.Empty,
                "Die folgenden Termine der Serie konnten nicht gelesen werden; " +
                "nur dieser Termin wurde beantwortet."));

            return;
        }

        // RunAsync raises through RaiseFollowing, so its changes take the same lock as every other
        // change.
        await m_following.RunAsync(
            series,
            request.Answer,
            number,
            InFlight,
            hold,
            RaiseFollowing,
            m_stopping.Token);
    }

    /// <summary>
    /// Takes m_state itself because it is called from background work that does not hold the lock.
    /// </summary>
    private void RaiseFollowing(AnswerChange change)
    {
        using var state = m_state.EnterScope();
        Changed?.Invoke(change);
    }

    /// <summary>
    /// Takes no lock; every caller already holds m_state.
    /// </summary>
    private void Raise(long number, AnswerPhase phase, AnswerRequest request,
        IReadOnlyDictionary<int, InvitationAnswer> events, string? toast)
    {
        Changed?.Invoke(new AnswerChange(number, phase, request.Key, IsReaders(request.Origin),
            request.Answer, events, toast));
    }

    /// <summary>
    /// Applied to the readers' calendar while no stored event carries it — the Google copy is the
    /// only one that shows it.
    /// </summary>
    private static bool AnsweredLive(AnswerOutcome outcome, AnswerTarget? target)
        => outcome == AnswerOutcome.AppliedToReaders && target is not { EventIds.Count: > 0 };

    /// <summary>
    /// Whether the answer is kept.
    /// </summary>
    private static bool IsDelivered(AnswerOutcome outcome) => outcome
        is AnswerOutcome.AppliedToReaders
        or AnswerOutcome.ByMail;

    /// <summary>
    /// Whether the events where it was made are the ones on the primary calendar — the ones the
    /// card is saying it on.
    /// </summary>
    private static bool IsReaders(AnswerOrigin origin) => origin switch
    {
        AnswerOrigin.Message => true,
        AnswerOrigin.StoredEvent { OnPrimaryCalendar: var primary } => primary,
        _ => throw new ArgumentOutOfRangeException(nameof(origin), origin, "Not an origin an answer can have."),
    };

    /// <summary>
    /// The events made where it was made — none for an answer from a message.
    /// </summary>
    private static IReadOnlyList<int> OriginEvents(AnswerOrigin origin) => origin switch
    {
        AnswerOrigin.StoredEvent { EventId: var eventId } => [eventId],
        AnswerOrigin.Message => [],
        _ => throw new ArgumentOutOfRangeException(nameof(origin), origin, "Not an origin an answer can have."),
    };

    /// <summary>
    /// The occurrence of <paramref name="key"/> — spelled out apart from the meeting.
    /// </summary>
    private static object OccurrenceOf(MeetingKey? key) => key?.Occurrence is { } recurrenceId
        ? recurrenceId
        : "the whole meeting";

    /// <summary>
    /// Log text only; an origin other than a message or a stored event throws.
    /// </summary>
    private static string PressedFrom(AnswerOrigin origin) => origin switch
    {
        AnswerOrigin.Message => "a card",
        AnswerOrigin.StoredEvent { EventId: var eventId } => $"event {eventId}",
        _ => throw new ArgumentOutOfRangeException(nameof(origin), origin, "Not an origin an answer can have."),
    };

    /// <summary>
    /// Log text only; a null scope is logged as no scope.
    /// </summary>
    private static string ScopeOf(AnswerScope? scope) => scope is { } value
        ? $"scope {value}"
        : "no scope";

    /// <summary>
    /// Every one of the events carrying the answer.
    /// </summary>
    private static IReadOnlyDictionary<int, InvitationAnswer> Carrying(
        IEnumerable<int> eventIds, InvitationAnswer answer)
        => eventIds.Distinct().ToDictionary(eventId => eventId, _ => answer);

    /// <summary>
    /// Toast is always set here; WantsCalendarFollow is true only for a confirmed delivery for
    /// which AnsweredLive holds.
    /// </summary>
    private sealed record Settlement(
        AnswerPhase Phase,
        string Outcome,
        string Toast,
        bool WantsCalendarFollow);
}
