/*
 * Writes a calendar's IsShown flag off the interface thread. The public method runs the pool
 * method through Task.Run and m_background.Track. That method loads the calendar tracked in a
 * fresh context, sets the flag, saves, and then raises Changed with the id.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// The single way the user shows and hides the mirrored calendars — one write on the thread pool,
/// so the writing context is never tied to the user interface context a sync may hold.
/// </summary>
public sealed class CalendarVisibilityStore
{
    /// <summary>Raised with the id of every calendar a write just changed.</summary>
    public event Action<int>? Changed;

    readonly IDbContextFactory<MailDbContext> m_dbFactory;
    readonly BackgroundWork m_background;
    readonly ILogger<CalendarVisibilityStore> m_logger;

    public CalendarVisibilityStore(IDbContextFactory<MailDbContext> dbFactory, BackgroundWork background, ILogger<CalendarVisibilityStore> logger)
    {
        m_dbFactory = dbFactory;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>Show or hide one mirrored calendar.</summary>
    /// <returns>True when the calendar exists.</returns>
    public Task<bool> SetShownAsync(int calendarId, bool shown, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => SetShownOnPoolAsync(calendarId, shown, cancellationToken), cancellationToken));

    async Task<bool> SetShownOnPoolAsync(int calendarId, bool shown, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Loaded with tracking, unlike the query service, so SaveChangesAsync writes the changed
        // flag.
        var calendar = await db.Calendars.FirstOrDefaultAsync(c => c.Id == calendarId, cancellationToken);
        if (calendar is null)
        {
            // An unknown id returns false and raises nothing.
            return false;
        }

        calendar.IsShown = shown;
        await db.SaveChangesAsync(cancellationToken);
        m_logger.LogDebug(
            "Calendar {CalendarId} shown {Shown} (pool thread {OnPool})",
            calendarId,
            shown,
            Thread.CurrentThread.IsThreadPoolThread);
        // Raised after the save and on the pool thread, also when the flag already had that value,
        // so handlers run off the interface thread.
        Changed?.Invoke(calendarId);
        return true;
    }
}
