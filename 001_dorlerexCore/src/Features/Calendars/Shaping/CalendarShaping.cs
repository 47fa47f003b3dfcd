/*
 * Builds week and day shapes for the calendar views by running each pass on the thread pool and
 * registering its task with BackgroundWork. A pass turns the requested local days into one time
 * span and reads every event in it with a single query. The shared Day helper then splits that
 * list into each day's all-day and timed entries. The hour grid's opening offset comes from the
 * stored day-start setting times the hour height.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Shared.Data.Entities;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// Shapes the calendar's week, day, and event set for drawing — off the UI
/// thread, so drawing the overlapping grids never stalls the window's pump.
/// </summary>
/// <param name="query">The calendar query service reading the offline database.</param>
/// <param name="settings">The store of user-editable settings.</param>
/// <param name="time">The clock shaping reads the local now and zone from.</param>
/// <param name="answers">The answer flow whose in-flight set greys the rows being answered.</param>
/// <param name="background">The tracker the shaping pass registers under, so the app can await it before the database closes.</param>
/// <param name="logger">The logger.</param>
/// <example>
/// <code>
/// var week = await shaping.WeekAsync(monday, hourHeight, cancellationToken);
/// </code>
/// </example>
public sealed class CalendarShaping(
    CalendarQueryService query,
    ISettingsStore settings,
    TimeProvider time,
    Common.Calendar.InvitationAnswerFlow answers,
    BackgroundWork background,
    Microsoft.Extensions.Logging.ILogger<CalendarShaping> logger)
{
    /// <summary>
    /// Shapes the week containing a date.
    /// </summary>
    /// <param name="monday">Any day of the wanted week.</param>
    /// <param name="hourHeight">The stored hourly height, in pixels.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The week's shape — seven days, the near-half-hour-cell layout, the day-start grid.</returns>
    public Task<CalendarWeekShape> WeekAsync(DateOnly monday, double hourHeight, CancellationToken cancellationToken) =>
        background.Track(Task.Run(() => WeekOnPoolAsync(monday, hourHeight, cancellationToken), cancellationToken));

    /// <summary>
    /// Shapes one day.
    /// </summary>
    /// <param name="date">Any day.</param>
    /// <param name="hourHeight">The stored hourly height, in pixels.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The day's shape, capped and with its near-half-hour cell layout.</returns>
    public Task<CalendarDayShape> DayAsync(DateOnly date, double hourHeight, CancellationToken cancellationToken) =>
        background.Track(Task.Run(() => DayOnPoolAsync(date, hourHeight, cancellationToken), cancellationToken));

    /// <summary>
    /// Starts on a pool thread through Task.Run; after the awaited query it continues on whatever
    /// thread the continuation gets.
    /// </summary>
    private async Task<CalendarWeekShape> WeekOnPoolAsync(DateOnly monday, double hourHeight, CancellationToken cancellationToken)
    {
        // Containing settles any date onto its week, so callers may pass any day of it.
        var week = CalendarWeek.Containing(monday);
        // A missing setting counts as true. The same flag filters the drawn days and the heading
        // range, so they always agree.
        var weekend = settings.GetBool("calendar.week.weekend", true);
        var grid = GridFor(hourHeight);
        // Always spans seven local days from Monday, even when the weekend is hidden, so the one
        // query covers every day that could be drawn.
        var (from, to) = LocalDayRule.SpanOf(week.Monday, 7, TimeZoneInfo.Local);
        var events = await query.GetEventsBetweenAsync(from, to, cancellationToken);
        // Now is read once per pass, so every day of the week compares against the same instant.
        var now = time.GetLocalNow();
        // Each day receives the whole event list and picks out its own entries; nothing is grouped
        // beforehand.
        var days = week.DaysOf(weekend).Select(date => Day(events, date, now, hourHeight)).ToList();
        // The pool-thread flag lets a trace confirm the shaping ran off the UI thread.
        logger.LogDebug("Shaped the week of {Monday} from {Count} event(s) (pool thread {OnPool})", week.Monday, events.Count, Thread.CurrentThread.IsThreadPoolThread);
        return new CalendarWeekShape(week, week.Number, week.Range(CalendarDayShaping.Culture, weekend), weekend, days, grid);
    }

    /// <summary>
    /// Same flow as the week pass, but over a single local day and with no weekend setting
    /// involved.
    /// </summary>
    private async Task<CalendarDayShape> DayOnPoolAsync(DateOnly date, double hourHeight, CancellationToken cancellationToken)
    {
        var (from, to) = LocalDayRule.SpanOf(date, 1, TimeZoneInfo.Local);
        var events = await query.GetEventsBetweenAsync(from, to, cancellationToken);
        logger.LogDebug("Shaped the day {Date} from {Count} event(s) (pool thread {OnPool})", date, events.Count, Thread.CurrentThread.IsThreadPoolThread);
        // Now is read after the query returns, so the timed entries are shaped against the moment
        // the events arrived.
        return new CalendarDayShape(Day(events, date, time.GetLocalNow(), hourHeight), GridFor(hourHeight));
    }

    /// <summary>
    /// A missing day-start setting falls back to 8. If DayStartRule.Hour returns 8 and hourHeight
    /// is 60, OpenTop is 480 px.
    /// </summary>
    private CalendarGrid GridFor(double hourHeight) =>
        CalendarGrid.For(settings.GetInt("calendar.view.daystart", 8), hourHeight);

    /// <summary>
    /// Today is derived from now in time.LocalTimeZone. answers.InFlight is read on every call, so
    /// events with answers still pending are handed to the timed shaping.
    /// </summary>
    private CalendarDay Day(List<CalendarEventEntity> events, DateOnly date, DateTimeOffset now, double hourHeight) =>
        CalendarDay.Of(
            date,
            LocalDayRule.DayOf(now, time.LocalTimeZone),
            CalendarDayShaping.AllDayOf(events, date),
            CalendarDayShaping.TimedOf(events, date, now, hourHeight, answers.InFlight));
}
