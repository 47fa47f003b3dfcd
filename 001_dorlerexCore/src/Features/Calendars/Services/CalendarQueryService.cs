/*
 * Serves the interface's calendar reads. Each public method starts its private pool method through
 * Task.Run and passes that task through m_background.Track. Each pool method creates a short-lived
 * context from the factory, reads untracked entities, logs whether it ran on a pool thread and
 * disposes the context before it returns. The calls share only the factory, so they may overlap
 * freely. The entities handed back are detached, so changing them saves nothing.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// Reads the mirrored calendars on the thread pool, every read in contexts of its own — only the
/// results are sent back to the caller's context.
/// </summary>
/// <remarks>
/// The UI reads through this service instead of a <see cref="MailDbContext"/> of its own; tied to
/// the user interface context, the reading would take every read lock at once and run into
/// SQLITE_LOCKED against the thread pool's writes. Each read here opens a context and finishes on
/// the thread pool — see <see cref="BackgroundWork"/> for why that is.
/// </remarks>
public sealed class CalendarQueryService
{
    /// <summary>
    /// Each read creates its own context from this factory, so no context is ever shared between
    /// calls or threads.
    /// </summary>
    readonly IDbContextFactory<MailDbContext> m_dbFactory;
    readonly BackgroundWork m_background;
    readonly ILogger<CalendarQueryService> m_logger;

    public CalendarQueryService(IDbContextFactory<MailDbContext> dbFactory, BackgroundWork background, ILogger<CalendarQueryService> logger)
    {
        m_dbFactory = dbFactory;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>The mirrored calendars — the primary one first, the rest by name.</summary>
    public Task<List<CalendarEntity>> GetCalendarsAsync(CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => GetCalendarsOnPoolAsync(cancellationToken), cancellationToken));

    /// <summary>The mirrored events of a calendar, in order of their time.</summary>
    public Task<List<CalendarEventEntity>> GetEventsAsync(int calendarId, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => GetEventsOnPoolAsync(calendarId, cancellationToken), cancellationToken));

    /// <summary>The events of the shown calendars that touch the period, in order of their time.</summary>
    /// <param name="from">The first local instant of the period.</param>
    /// <param name="until">The last local instant of the period — exclusive.</param>
    public Task<List<CalendarEventEntity>> GetEventsBetweenAsync(DateTimeOffset from, DateTimeOffset until, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => GetEventsBetweenOnPoolAsync(from, until, cancellationToken), cancellationToken));

    /// <summary>
    /// The invitations that have not been answered yet — the events of the shown primary calendar
    /// whose own answer is still awaited, from the given instant on, in order of their time.
    /// </summary>
    /// <param name="from">Only events from this instant on.</param>
    /// <param name="limit">How many at most.</param>
    public Task<List<CalendarEventEntity>> GetUnansweredInvitationsAsync(DateTimeOffset from, int limit, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => GetUnansweredInvitationsOnPoolAsync(from, limit, cancellationToken), cancellationToken));

    /// <summary>
    /// Sorting descending on IsPrimary puts the primary calendar first, because true sorts above
    /// false. Ties, including several primary calendars, fall to Summary.
    /// </summary>
    async Task<List<CalendarEntity>> GetCalendarsOnPoolAsync(CancellationToken cancellationToken)
    {
        // await using disposes the context when the method leaves, also when the query throws or
        // is cancelled.
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // AsNoTracking fits here because the context is gone when the method returns, and the
        // caller gets detached entities.
        var calendars = await db.Calendars
            .AsNoTracking()
            .OrderByDescending(c => c.IsPrimary).ThenBy(c => c.Summary)
            .ToListAsync(cancellationToken);
        // The pool-thread flag in the log shows whether the read really ran off the interface
        // thread.
        m_logger.LogDebug(
            "Read {Count} calendar(s) (pool thread {OnPool})",
            calendars.Count,
            Thread.CurrentThread.IsThreadPoolThread);
        return calendars;
    }

    /// <summary>
    /// An unknown calendar id matches no rows and yields an empty list, not an error.
    /// </summary>
    async Task<List<CalendarEventEntity>> GetEventsOnPoolAsync(int calendarId, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var events = await db.CalendarEvents
            .AsNoTracking()
            .Where(e => e.CalendarId == calendarId)
            .OrderBy(e => e.Start)
            .ToListAsync(cancellationToken);
        m_logger.LogDebug(
            "Read {Count} event(s) of calendar {CalendarId} (pool thread {OnPool})",
            events.Count,
            calendarId,
            Thread.CurrentThread.IsThreadPoolThread);
        return events;
    }

    /// <summary>
    /// Include loads each event's Calendar so the caller can read it off the detached event. The
    /// shown filter and the period test built by EventDayRule.Within both run inside the database
    /// query, before the ordering.
    /// </summary>
    async Task<List<CalendarEventEntity>> GetEventsBetweenOnPoolAsync(DateTimeOffset from, DateTimeOffset until, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var events = await db.CalendarEvents
            .AsNoTracking()
            .Include(e => e.Calendar)
            .Where(e => e.Calendar.IsShown)
            .Where(EventDayRule.Within(from, until))
            .OrderBy(e => e.Start)
            .ToListAsync(cancellationToken);
        m_logger.LogDebug(
            "Read {Count} event(s) between {From:o} and {Until:o} (pool thread {OnPool})",
            events.Count,
            from,
            until,
            Thread.CurrentThread.IsThreadPoolThread);
        return events;
    }

    /// <summary>
    /// Keeps events of a calendar that is both shown and primary, starting at or after from, whose
    /// own response is present and equals the awaited value.
    /// </summary>
    async Task<List<CalendarEventEntity>> GetUnansweredInvitationsOnPoolAsync(DateTimeOffset from, int limit, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Both the constant and the column are lowered, so the match ignores case: "NeedsAction"
        // and "needsaction" both count.
        var awaiting = "needsAction".ToLowerInvariant();
        // Take runs after the ordering, so the result holds the earliest limit invitations. A
        // limit of 0 gives an empty list.
        var invitations = await db.CalendarEvents
            .AsNoTracking()
            .Include(e => e.Calendar)
            .Where(e => e.Calendar.IsShown && e.Calendar.IsPrimary
                && e.Start >= from
                && e.OwnResponse != null
                && e.OwnResponse.ToLower() == awaiting)
            .OrderBy(e => e.Start)
            .Take(limit)
            .ToListAsync(cancellationToken);
        m_logger.LogDebug(
            "Read {Count} unanswered invitation(s) (pool thread {OnPool})",
            invitations.Count,
            Thread.CurrentThread.IsThreadPoolThread);
        return invitations;
    }
}
