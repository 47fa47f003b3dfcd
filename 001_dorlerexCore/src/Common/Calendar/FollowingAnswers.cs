/*
 * Extends a person's invitation answer from a pressed occurrence to the later occurrences of its
 * series. It reads all occurrences from Google, keeps those after the pressed one within
 * FollowingRule's horizon in start order, and answers them one by one, counting each as written,
 * holding, skipped or failed for the closing log and note. If the request is cancelled, the sweep
 * stops where it stands and no closing change is raised, but a Google write or store write already
 * under way is never cancelled. The hold passed in is released on every exit from the try.
 */
using System.Collections.ObjectModel;
using System.Net;
using Google;
using Google.Apis.Calendar.v3.Data;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Calendar;

/// <summary>Answers every occurrence of a series that starts after the pressed one and within twelve months of it: each is written to Google, waiting out rate refusals, then stored and raised as confirmed; a closing change sums the pass up.</summary>
public sealed class FollowingAnswers
{
    /// <summary>The reason Google gives on a 403 that means throttling.</summary>
    private const string RateLimitReason = "rateLimitExceeded";

    /// <summary>The waits between Google's rate refusals of one occurrence's write; past the last, the refusal stands.</summary>
    public static readonly IReadOnlyList<TimeSpan> RateLimitWaits = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(16)];

    private readonly IGoogleInvitationCalendar m_google;
    private readonly InvitationTargets m_targets;
    private readonly TimeProvider m_time;
    private readonly ILogger<FollowingAnswers> m_logger;

    public FollowingAnswers(IGoogleInvitationCalendar google, InvitationTargets targets, TimeProvider time, ILogger<FollowingAnswers> logger) { m_google = google; m_targets = targets; m_time = time; m_logger = logger; }

    /// <summary>Answers every later occurrence, announcing each by raise, and releases the hold when done.</summary>
    public async Task RunAsync(FollowingSeries series, InvitationAnswer answer, long request, AnswersInFlight inFlight, IDisposable hold, Action<AnswerChange> raise, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(inFlight);
        ArgumentNullException.ThrowIfNull(hold);
        ArgumentNullException.ThrowIfNull(raise);
        // The argument checks and this mapping run before the try, so when they throw, the hold is
        // not disposed here.
        var word = InvitationAnswers.ToGoogle(answer) ?? throw new ArgumentOutOfRangeException(nameof(answer), answer, "Not an answer a person can give.");
        try
        {
            var started = m_time.GetTimestamp();
            // Every outcome kind starts at zero, so End can read all four keys even when no
            // occurrence was answered.
            var counts = Enum.GetValues<OccurrenceOutcomeKind>().ToDictionary(kind => kind, _ => 0);
            IReadOnlyList<LaterOccurrence>? later;
            // Only this request's own cancellation during the read lands here, and it raises no
            // change; any other read failure comes back from LaterAsync as null.
            try { later = await LaterAsync(series, cancellationToken); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { StoppedUnread(series, request); return; }
            // An unreadable series still raises a closing change, carrying the note that only the
            // pressed occurrence was answered.
            if (later is null) { End(series, answer, request, raise, counts, seriesRead: false, started); return; }
            var notAnsweredYet = await AnswerEachAsync(series, later, answer, word, request, inFlight, raise, counts, cancellationToken);
            // A stopped sweep raises no closing change; the per-occurrence changes raised before
            // the stop remain.
            if (notAnsweredYet is { } left) { Stopped(series, request, left, later.Count); return; }
            End(series, answer, request, raise, counts, seriesRead: true, started);
        }
        finally { hold.Dispose(); }
    }

    /// <summary>
    /// Returns null when Google cannot be read or the pressed occurrence is missing or has no
    /// original start, and an empty list when the series simply has no later occurrences.
    /// </summary>
    private async Task<IReadOnlyList<LaterOccurrence>?> LaterAsync(FollowingSeries series, CancellationToken cancellationToken)
    {
        IReadOnlyList<Event> occurrences;
        // The filter lets this request's cancellation reach RunAsync, while any other failure,
        // including a cancellation not asked for by this token, is logged and turns into null.
        try { occurrences = await m_google.OccurrencesAsync(series.AccountEmail, series.CalendarGoogleId, series.RecurringEventId, cancellationToken); }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            m_logger.LogWarning(ex, "Reading the occurrences of master {MasterId} failed", series.RecurringEventId);
            return null;
        }
        // Matched by Google id; if ids repeat, the first match wins.
        var pressed = occurrences.FirstOrDefault(item => item.Id == series.PressedGoogleId);
        if (pressed is null || OriginalStartOf(pressed) is not { } pressedStart)
        {
            m_logger.LogWarning("The occurrences of master {MasterId} do not hold occurrence {PressedId}", series.RecurringEventId, series.PressedGoogleId);
            return null;
        }
        // Occurrences without a readable original start are dropped, and the rest are kept when
        // strictly after the pressed start and before its twelve-month horizon, compared on
        // wall-clock times and sorted ascending. For example, a weekly series yields the next 52
        // occurrences, since the 52nd falls 364 days on, inside the horizon.
        return [.. occurrences.Select(item => OriginalStartOf(item) is { } start ? new LaterOccurrence(item, start) : null).OfType<LaterOccurrence>().Where(item => FollowingRule.Covers(pressedStart, item.OriginalStart)).OrderBy(item => item.OriginalStart)];
    }

    /// <summary>Answers the occurrences in order. On this request's own cancellation the sweep ends where it stands and says how many occurrences were left; otherwise null.</summary>
    private async Task<int?> AnswerEachAsync(FollowingSeries series, IReadOnlyList<LaterOccurrence> later, InvitationAnswer answer, string word, long request, AnswersInFlight inFlight, Action<AnswerChange> raise, Dictionary<OccurrenceOutcomeKind, int> counts, CancellationToken cancellationToken)
    {
        for (var index = 0; index < later.Count; index++)
        {
            try
            {
                // Checked before each occurrence, so a cancellation between occurrences stops the
                // sweep even when the next one would make no cancellable call.
                cancellationToken.ThrowIfCancellationRequested();
                // Write failures inside AnswerOneAsync have already become Failed; of the
                // exceptions that escape it, only this request's cancellation is caught below and
                // ends the loop.
                counts[await AnswerOneAsync(series, later[index], answer, word, request, inFlight, raise, cancellationToken)]++;
            }
            catch (OperationCanceledException ex) when (IsWayOut(ex, cancellationToken))
            {
                // The interrupted occurrence counts as left: a cancellation at index 2 of 5
                // reports 3 left.
                return later.Count - index;
            }
        }
        return null;
    }

    /// <summary>Answers one occurrence: skipped when cancelled, when the person is not among its attendees, or when a later answer names its stored event; one Google already holds with the same word is only stored, any other is written first.</summary>
    private async Task<OccurrenceOutcomeKind> AnswerOneAsync(FollowingSeries series, LaterOccurrence later, InvitationAnswer answer, string word, long request, AnswersInFlight inFlight, Action<AnswerChange> raise, CancellationToken cancellationToken)
    {
        var occurrence = later.Event;
        // The resolver gets the attendee list, selectors for each entry's email and self flag, the
        // reader's addresses and the primary-calendar flag; null means no entry was resolved for
        // the person.
        var attendee = GoogleAttendeeResolver.PersonOf(occurrence.Attendees, attendee => attendee.Email, attendee => attendee.Self == true, series.ReaderAddresses, series.IsPrimaryCalendar);
        if (EventStatusWords.IsCancelled(occurrence.Status) || attendee is null) return OccurrenceOutcomeKind.Skipped;
        // An occurrence with no stored event is still written to Google; only the in-flight checks
        // and the store step need this id.
        var eventId = series.StoredEventIds.TryGetValue(occurrence.Id, out var id) ? (int?)id : null;

        // A later answer already names this occurrence's stored event: that answer decides it.
        if (eventId is { } read && inFlight.NamedAfter(request, read)) return OccurrenceOutcomeKind.Skipped;

        // Google already holds this answer: only the store is brought in line.
        if (attendee.ResponseStatus == word) return await StoreAsync(series, later, eventId, answer, request, inFlight, raise, OccurrenceOutcomeKind.Holding);
        // A write that reports false counts as skipped and stores nothing; a write that exhausted
        // its rate waits throws and becomes Failed below.
        try { if (!await WriteAsync(series, occurrence, answer, cancellationToken)) return OccurrenceOutcomeKind.Skipped; }

        // This occurrence's write failed; the pass carries on with the rest.
        catch (Exception ex) when (!IsWayOut(ex, cancellationToken))
        {
            m_logger.LogWarning(ex, "Writing occurrence {EventGoogleId} failed", occurrence.Id);
            return OccurrenceOutcomeKind.Failed;
        }
        // Only a write that returned true reaches the store.
        return await StoreAsync(series, later, eventId, answer, request, inFlight, raise, OccurrenceOutcomeKind.Written);
    }

    /// <summary>Writes one occurrence's answer to Google, waiting out rate refusals by RateLimitWaits.</summary>
    private async Task<bool> WriteAsync(FollowingSeries series, Event occurrence, InvitationAnswer answer, CancellationToken cancellationToken)
    {
        // The counter holds the rate refusals so far: up to six tries with waits of 1, 2, 4, 8 and
        // 16 seconds, 31 in all, before the sixth refusal propagates as a failure.
        for (var waits = 0; ; waits++)
        {
            // The write gets CancellationToken.None, so a write once started is never abandoned
            // midway; cancellation acts only during the waits.
            try { return await m_google.AnswerOccurrenceAsync(series.AccountEmail, series.CalendarGoogleId, occurrence, series.ReaderAddresses, series.IsPrimaryCalendar, answer, CancellationToken.None); }
            catch (GoogleApiException ex) when (IsRateLimit(ex) && waits < RateLimitWaits.Count)
            {
                m_logger.LogInformation("Google refused occurrence {EventGoogleId} for its rate; trying again in {Wait}", occurrence.Id, RateLimitWaits[waits]);
                // The delay runs on the injected TimeProvider; cancelling it throws with this
                // request's token, so IsWayOut lets it pass AnswerOneAsync's catch and end the
                // sweep.
                await Task.Delay(RateLimitWaits[waits], m_time, cancellationToken);
            }
        }
    }

    /// <summary>Stores the answer for an occurrence with a stored event and raises it as confirmed for that occurrence's start. Returns held, or skipped when a later answer names the event.</summary>
    private async Task<OccurrenceOutcomeKind> StoreAsync(FollowingSeries series, LaterOccurrence later, int? eventId, InvitationAnswer answer, long request, AnswersInFlight inFlight, Action<AnswerChange> raise, OccurrenceOutcomeKind held)
    {
        // No stored event: nothing to store.
        if (eventId is not { } stored) return held;

        // Rechecked here because the Google write and its waits run after the first check in
        // AnswerOneAsync.
        if (inFlight.NamedAfter(request, stored)) return OccurrenceOutcomeKind.Skipped;
        // The store write is not cancellable, so an occurrence written to Google is also stored
        // even while the request is being cancelled.
        try { await m_targets.WriteAnsweredAsync([stored], [], series.ReaderAddresses, answer, CancellationToken.None); }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Storing the answer to occurrence {EventGoogleId} failed", later.Event.Id);
            // A store failure keeps the passed-in outcome, so the occurrence still counts as
            // written or holding, and no change is raised for it.
            return held;
        }
        // The change's key is the series key with its occurrence set to this original start, and
        // its map names only this one stored event.
        raise(new AnswerChange(request, AnswerPhase.Confirmed, series.Key with { Occurrence = later.OriginalStart }, series.IsPrimaryCalendar, answer, new Dictionary<int, InvitationAnswer> { [stored] = answer }, null));
        return held;
    }

    /// <summary>Logs a pass stopped on the way out, with how many occurrences were left.</summary>
    private void Stopped(FollowingSeries series, long request, int left, int total) =>
        m_logger.LogInformation("Stopped the occurrences after {PressedGoogleId} of meeting {Uid} for answer {Request} on the way out, {Left} of {Total} left", series.PressedGoogleId, series.Key.Uid, request, left, total);

    /// <summary>Logs a pass stopped before the series was read.</summary>
    private void StoppedUnread(FollowingSeries series, long request) =>
        m_logger.LogInformation("Stopped the occurrences after {PressedGoogleId} of meeting {Uid} for answer {Request} on the way out, before the series was read", series.PressedGoogleId, series.Key.Uid, request);

    /// <summary>Logs the pass's counts and raises the closing change: its note counts written and holding occurrences as answered, or says the series could not be read.</summary>
    private void End(FollowingSeries series, InvitationAnswer answer, long request, Action<AnswerChange> raise, IReadOnlyDictionary<OccurrenceOutcomeKind, int> counts, bool seriesRead, long started)
    {
        m_logger.LogInformation("Answered the occurrences after {PressedGoogleId} of meeting {Uid} for answer {Request}: {Written} written, {Holding} holding, {Skipped} skipped, {Failed} failed, series read {SeriesRead}, in {Elapsed}", series.PressedGoogleId, series.Key.Uid, request, counts[OccurrenceOutcomeKind.Written], counts[OccurrenceOutcomeKind.Holding], counts[OccurrenceOutcomeKind.Skipped], counts[OccurrenceOutcomeKind.Failed], seriesRead, m_time.GetElapsedTime(started));
        // Written and holding both count as answered, and skipped occurrences appear in neither
        // figure; the fixed German note is used only when the series could not be read.
        var note = seriesRead ? InvitationLabels.FollowingAnswered(counts[OccurrenceOutcomeKind.Written] + counts[OccurrenceOutcomeKind.Holding], counts[OccurrenceOutcomeKind.Failed]) : "Die folgenden Termine der Serie konnten nicht gelesen werden; nur dieser Termin wurde beantwortet.";
        // The closing change carries the series key unchanged and an empty map, since each stored
        // event went out in its own earlier change.
        raise(new AnswerChange(request, AnswerPhase.Confirmed, series.Key, series.IsPrimaryCalendar, answer, ReadOnlyDictionary<int, InvitationAnswer>.Empty, note));
    }

    /// <summary>Whether Google refused for throttling: a 429, or a 403 with the rate-limit reason.</summary>
    private static bool IsRateLimit(GoogleApiException ex) => ex.HttpStatusCode == HttpStatusCode.TooManyRequests || (ex.HttpStatusCode == HttpStatusCode.Forbidden && ex.Error?.Errors?.Any(error => error.Reason == RateLimitReason) is true);

    /// <summary>Whether the exception is this request's own cancellation.</summary>
    private static bool IsWayOut(Exception ex, CancellationToken cancellationToken) => ex is OperationCanceledException cancelled && cancellationToken.IsCancellationRequested && cancelled.CancellationToken == cancellationToken;

    /// <summary>An occurrence's original start time as read from Google.</summary>
    private static DateTimeOffset? OriginalStartOf(Event occurrence) => GoogleEventTime.Read(occurrence.OriginalStartTime)?.Value;

    /// <summary>One occurrence with its original start time.</summary>
    private sealed record LaterOccurrence(Event Event, DateTimeOffset OriginalStart);

    /// <summary>
    /// Written means Google took a new answer; holding means Google already had it, so only the
    /// store was updated.
    /// </summary>
    private enum OccurrenceOutcomeKind
    {
        Written,
        Holding,
        Skipped,
        Failed,
    }
}
