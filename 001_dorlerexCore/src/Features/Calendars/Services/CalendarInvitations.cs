/*
 * Answers a stored event's invitation off the calling thread. AnswerAsync hands the work to the
 * thread pool and to BackgroundWork, and AnswerOnPoolAsync loads the event with its calendar from
 * a fresh database context. It then works out the answer shown so far and passes a request built
 * by RequestFor to InvitationAnswerFlow. The scope must be chosen before the call for a repeating
 * event.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Calendar;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// Answers an invitation the signed-in account received, for a calendar event stored in the local database.
/// </summary>
/// <remarks>
/// The work runs on the thread pool and is tracked as background work; for a repeating event the chosen scope
/// decides whether one occurrence or the whole series is answered.
/// </remarks>
public sealed class CalendarInvitations
{
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly InvitationAnswerFlow m_flow;
    private readonly BackgroundWork m_background;
    private readonly ILogger<CalendarInvitations> m_logger;

    public CalendarInvitations(
        IDbContextFactory<MailDbContext> dbFactory,
        InvitationAnswerFlow flow,
        BackgroundWork background,
        ILogger<CalendarInvitations> logger)
    {
        m_dbFactory = dbFactory;
        m_flow = flow;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>
    /// Failures such as an unknown id or a repeating event without a scope surface through the task
    /// Task.Run returns, not as a synchronous throw.
    /// </summary>
    public Task AnswerAsync(
        int eventId,
        InvitationAnswer answer,
        AnswerScope? scope,
        CancellationToken cancellationToken = default) =>
            m_background.Track(
                Task.Run(() => AnswerOnPoolAsync(eventId, answer, scope, cancellationToken), cancellationToken));

    /// <summary>
    /// For a series answer the occurrence is cleared from the key so the request addresses the
    /// whole series; a null key passes through unchanged.
    /// </summary>
    public static AnswerRequest RequestFor(
        MeetingKey key,
        InvitationAnswer answer,
        InvitationAnswer shown,
        int eventId,
        bool onPrimaryCalendar,
        AnswerScope? scope) =>
        new(
            scope is AnswerScope.Series && key is not null
                ? key with { Occurrence = null }
                : key,
            answer,
            KnownAnswer.Given(shown),
            new AnswerOrigin.StoredEvent(eventId, onPrimaryCalendar),
            scope);

    private async Task AnswerOnPoolAsync(
        int eventId,
        InvitationAnswer answer,
        AnswerScope? scope,
        CancellationToken cancellationToken)
    {
        // Each call creates its own context, disposed when the method ends, and reads without
        // tracking because nothing is saved here.
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        CalendarEventEntity occurrence = await db.CalendarEvents
            .AsNoTracking()
            .Include(e => e.Calendar)
            .FirstOrDefaultAsync(e => e.Id == eventId, cancellationToken)
            ?? throw new ArgumentException($"No calendar event {eventId}.", nameof(eventId));

        // A single event needs no scope, since it is passed on as null below; a repeating one must
        // have one.
        if (occurrence.IsRecurring && scope is null)
        {
            throw new ArgumentException($"Calendar event {eventId} repeats, and no scope was chosen.", nameof(scope));
        }

        // The shown answer comes from m_flow.InFlight.Over, with the stored own response as its
        // base value.
        InvitationAnswer shown = m_flow.InFlight.Over(occurrence.Id, InvitationAnswers.Read(occurrence.OwnResponse));
        m_logger.LogDebug("Answering event {EventId} as {Answer} over {Shown} (pool thread {OnPool})",
            eventId, answer, shown, Thread.CurrentThread.IsThreadPoolThread);

        await m_flow.AnswerAsync(
            RequestFor(
                MeetingKey.Of(occurrence),
                answer,
                shown,
                occurrence.Id,
                occurrence.Calendar.IsPrimary,
                occurrence.IsRecurring ? scope : null));
    }
}
