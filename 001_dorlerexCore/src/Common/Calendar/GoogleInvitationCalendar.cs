/*
 * Answers meeting invitations directly in a Google calendar and finds the meetings to answer. Each
 * public method builds its own calendar client for the account through the shared client factory
 * and disposes it when the call ends, so no client outlives one request. FindAsync turns a meeting
 * key into an AnswerTarget. AnswerAsync takes that target, re-reads the stored event and writes
 * the answer to it, and for a series master it also walks the exceptions. OccurrencesAsync and
 * AnswerOccurrenceAsync let a caller list a series's occurrences and answer them one at a time.
 */
using dorlerex.Core.Common.TestRun;
using dorlerex.Shared.Data.Entities;
using Microsoft.Extensions.Logging;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Answers an invitation in the account's Google calendar rather than by mail, through the account's own calendar client.
/// </summary>
public sealed class GoogleInvitationCalendar : IGoogleInvitationCalendar
{
    /// <summary>
    /// SeriesItemsAsync reads a single page, so this caps how many events sharing one iCalendar id
    /// are considered in a lookup.
    /// </summary>
    private const int LookupPageSize = 2500;

    private readonly CalendarClients m_clients;
    private readonly RecipientGuard m_recipientGuard;
    private readonly ILogger<GoogleInvitationCalendar> m_logger;

    public GoogleInvitationCalendar(CalendarClients clients, RecipientGuard recipientGuard, ILogger<GoogleInvitationCalendar> logger)
    {
        m_clients = clients;
        m_recipientGuard = recipientGuard;
        m_logger = logger;
    }

    /// <summary>
    /// Stages are marked before each network step, so a caller tracing delivery sees which step was
    /// running; a null stages skips that. Returns NotListed when the attendee write reports false,
    /// Written for anything that is not a series master, and otherwise the result of the exception
    /// walk.
    /// </summary>
    public async Task<GoogleAnswerResult> AnswerAsync(
        string accountEmail,
        AnswerTarget target,
        IReadOnlyCollection<string> readerAddresses,
        InvitationAnswer answer,
        DeliveryStages? stages,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);

        stages?.Begin("credential");

        using var service = await m_clients.CreateAsync(accountEmail, cancellationToken);

        stages?.Begin("Google read");

        // The target carries only ids, and the attendee write needs the whole stored event, so the
        // event is read again by id.
        var stored = await service.Events.Get(target.CalendarGoogleId, target.EventGoogleId).ExecuteAsync(cancellationToken);

        stages?.Begin("Google write");

        if (!await GoogleAttendeeAnswer.ApplyAsync(service, target.CalendarGoogleId, stored, readerAddresses, target.IsPrimaryCalendar, answer, true,
                m_recipientGuard, cancellationToken))
            return GoogleAnswerResult.NotListed;

        // Only a series master goes on to its exceptions; a one-off event or a single instance
        // stops here with Written.
        if (!target.IsSeriesMaster) return GoogleAnswerResult.Written;

        stages?.Begin("series exceptions");

        // Exceptions are listed by the master's iCalendar id, and that listing can include the
        // master itself; GoogleSeriesExceptions keeps only items whose RecurringEventId is the
        // master's id. Each exception gets the same attendee write as the master, and listing or
        // write failures are logged through these callbacks rather than thrown.
        return await GoogleSeriesExceptions.AnswerAsync(
            stored.Id!,
            token => SeriesItemsAsync(service, target.CalendarGoogleId, stored.ICalUID, token),
            readerAddresses,
            target.IsPrimaryCalendar,
            answer,
            (instance, token) => GoogleAttendeeAnswer.ApplyAsync(service, target.CalendarGoogleId, instance, readerAddresses,
                target.IsPrimaryCalendar, answer, true, m_recipientGuard, token),
            ex => m_logger.LogWarning(ex,
                "Reading the exceptions of series {SeriesGoogleId} failed; {Answer} stands on its master", stored.Id, answer),
            (instanceId, ex) => m_logger.LogWarning(ex,
                "Writing {Answer} to exception {EventGoogleId} of series {SeriesGoogleId} failed", answer, instanceId, stored.Id),
            cancellationToken);
    }

    /// <summary>
    /// Returns null when the calendar holds no master with the key's iCalendar id, or when a keyed
    /// occurrence cannot be found.
    /// </summary>
    public async Task<AnswerTarget?> FindAsync(
        string accountEmail,
        AccountCalendar calendar,
        MeetingKey key,
        DeliveryStages? stages,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(key);

        stages?.Begin("credential");

        using var service = await m_clients.CreateAsync(accountEmail, cancellationToken);

        stages?.Begin("lookup");

        return await FindInAsync(service, calendar, key, cancellationToken);
    }

    public async Task<IReadOnlyList<Event>> OccurrencesAsync(
        string accountEmail,
        string calendarId,
        string masterId,
        CancellationToken cancellationToken = default)
    {
        using var service = await m_clients.CreateAsync(accountEmail, cancellationToken);
        return await GoogleSeriesOccurrences.ReadAsync(service, calendarId, masterId, cancellationToken);
    }

    public async Task<bool> AnswerOccurrenceAsync(
        string accountEmail,
        string calendarId,
        Event occurrence,
        IReadOnlyCollection<string> readerAddresses,
        bool isPrimaryCalendar,
        InvitationAnswer answer,
        CancellationToken cancellationToken = default)
    {
        using var service = await m_clients.CreateAsync(accountEmail, cancellationToken);

        return await GoogleSeriesOccurrences.AnswerAsync(service, calendarId, occurrence, readerAddresses, isPrimaryCalendar, answer,
            m_recipientGuard, cancellationToken);
    }

    /// <summary>
    /// Finds the master of the meeting by its iCalendar id and, for a keyed occurrence of a repeating series, that instance.
    /// </summary>
    private static async Task<AnswerTarget?> FindInAsync(
        CalendarService service,
        AccountCalendar calendar,
        MeetingKey key,
        CancellationToken cancellationToken)
    {
        // Items sharing an iCalendar id include a series's exceptions; the master is the one with
        // no RecurringEventId.
        var master = (await SeriesItemsAsync(service, calendar.GoogleId, key.Uid, cancellationToken))
            .FirstOrDefault(item => item.RecurringEventId is null);

        if (master is null)
            return null;

        // A master with at least one recurrence line counts as repeating; a null or empty
        // Recurrence does not.
        var repeating = master.Recurrence is { Count: > 0 };

        // With no occurrence in the key, the master itself is the target, whether or not it
        // repeats.
        if (key.Occurrence is not { } occurrence)
            return new AnswerTarget(calendar.GoogleId, calendar.IsPrimary, master.Id!, null, repeating, Array.Empty<int>());

        // An occurrence key on a one-off event matches nothing.
        if (!repeating)
            return null;

        var request = service.Events.Instances(calendar.GoogleId, master.Id);
        // OriginalStart narrows the instance listing to the occurrence that originally began at
        // that moment, so the first item, if there is one, is the instance wanted.
        request.OriginalStart = OriginalStartOf(occurrence);

        var instance = (await request.ExecuteAsync(cancellationToken)).Items?.FirstOrDefault();

        // The instance target keeps its master's id as RecurringEventId and is never treated as a
        // series master.
        return instance is null ? null : new AnswerTarget(calendar.GoogleId, calendar.IsPrimary, instance.Id!, instance.RecurringEventId, false, Array.Empty<int>());
    }

    private static async Task<IList<Event>> SeriesItemsAsync(
        CalendarService service,
        string calendarId,
        string uid,
        CancellationToken cancellationToken)
    {
        var request = service.Events.List(calendarId);
        request.ICalUID = uid;
        request.MaxResults = LookupPageSize;

        // A response with no items gives an empty list, so callers can filter it without a null
        // check.
        return (await request.ExecuteAsync(cancellationToken)).Items ?? new List<Event>();
    }

    /// <summary>
    /// Formats the moment in UTC with a Z suffix and invariant culture; for example, a local 14:30
    /// at offset +02:00 becomes 12:30:00Z on the same day.
    /// </summary>
    private static string OriginalStartOf(DateTimeOffset occurrence)
        => occurrence.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
}
