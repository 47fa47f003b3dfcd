/*
 * Runs a one-minute loop, started once by Start. On each tick it reads the shown calendars' events
 * from now to now plus the lead time and asks ReminderRule which are due since the stored mark. It
 * raises Reminded with one notification per due event, then stores the next mark. The lead time
 * and the mark live in the settings store, so they carry over between ticks. Start creates the
 * stop token and Dispose cancels it. A failing tick is logged, so the loop keeps going.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Notifications;
using dorlerex.Core.Common.Settings;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// Announces the events that are due, while the program runs.
/// </summary>
/// <remarks>
/// The scheduler looks at the stored events, not at the sync, and continues from the mark stored
/// in the settings after each look — an event that arrives late is still looked at.
/// </remarks>
public sealed class CalendarReminderScheduler : IDisposable
{
    /// <summary>How often the events are looked at for a due reminder.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    /// <summary>Raised for a due reminder — the program turns it into a system notification.</summary>
    public event Action<SystemNotification>? Reminded;

    readonly CalendarQueryService m_query;
    readonly ISettingsStore m_settings;
    readonly TimeProvider m_time;
    readonly BackgroundWork m_background;
    readonly ILogger<CalendarReminderScheduler> m_logger;
    /// <summary>
    /// The culture is captured once at construction, so reminder texts keep it even if the thread's
    /// culture changes later.
    /// </summary>
    readonly CultureInfo m_culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// Null until Start runs. Its presence makes a second Start return early, and Dispose cancels
    /// it to end the loop.
    /// </summary>
    CancellationTokenSource? m_stop;

    public CalendarReminderScheduler(
        CalendarQueryService query,
        ISettingsStore settings,
        TimeProvider time,
        BackgroundWork background,
        ILogger<CalendarReminderScheduler> logger)
    {
        m_query = query;
        m_settings = settings;
        m_time = time;
        m_background = background;
        m_logger = logger;

    }

    /// <summary>Start watching the due reminders — once, for the programs lifetime.</summary>
    public void Start()
    {
        // A second Start, or a Start after Dispose, does nothing. Volatile.Read sees a Dispose
        // done on another thread.
        if (m_stop is not null || Volatile.Read(ref m_disposed) != 0)
        {
            return;
        }

        m_stop = new CancellationTokenSource();
        m_background.Hold(RunAsync(m_stop.Token), "the loop for due reminders");
    }

    /// <summary>Announce the reminders that are due now. A failure is logged, not thrown.</summary>
    public async Task TickAsync()
    {
        // With reminders switched off, nothing is read and the mark is not moved.
        if (!m_settings.GetBool("calendar.reminders.on", true))
        {
            return;
        }

        try
        {
            var now = m_time.GetLocalNow();
            var lead = Lead();
            // Only events in the window from now to now plus the lead are read. For example, at
            // 9:00 with a stored lead of 15 the window is 9:00 to 9:15, exclusive at the end.
            var events = await m_query.GetEventsBetweenAsync(now, now + lead);
            // ReminderRule picks the due events from this window, given the mark left by the
            // previous look.
            var due = ReminderRule.Due(events, now, Mark(now, lead), lead);
            foreach (var @event in due)
            {
                Reminded?.Invoke(ReminderText.For(@event, now, m_culture));
                m_logger.LogInformation(
                    "Reminded about event {EventId} at {Start}",
                    @event.Id,
                    @event.Start);
            }

            // The mark is written only after every due event was raised. If reading or raising
            // throws, this write is skipped and the next tick looks again from the older mark.
            m_settings.SetString(
                "calendar.reminders.mark",
                ReminderRule.NextMark(now).ToString("o", CultureInfo.InvariantCulture));
        }
        catch (Exception exception)
        {
            // Catching everything keeps RunAsync's loop alive, since an escaping exception would
            // end it.
            m_logger.LogError(exception, "Looking for due reminders failed");
        }
    }

    /// <summary>How long before an event it is announced — the user's setting, the default for anything not positive.</summary>
    TimeSpan Lead()
    {
        var minutes = m_settings.GetInt(
            "calendar.reminders.lead",
            (int)ReminderRule.DefaultLead.TotalMinutes);
        // A stored value of 0 or below falls back to the default lead. For example, 10 gives ten
        // minutes.
        return minutes > 0 ? TimeSpan.FromMinutes(minutes) : ReminderRule.DefaultLead;
    }

    /// <summary>Where the look for due reminders continues from — bounded by now on the first run.</summary>
    DateTimeOffset Mark(DateTimeOffset now, TimeSpan lead)
    {
        // A missing or unparsable mark falls back to now minus the lead, so the first look covers
        // one lead span before now.
        var stored = m_settings.GetString("calendar.reminders.mark", null);
        return DateTimeOffset.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var mark)
            ? mark
            : now - lead;
    }

    async Task RunAsync(CancellationToken stop)
    {
        // The timer runs on the injected TimeProvider, so the tick interval follows that clock
        // rather than the system one.
        using var timer = new PeriodicTimer(Tick, m_time);
        // The first look happens at once, not one Tick after Start.
        await TickAsync();
        try
        {
            // Cancelling the stop token makes WaitForNextTickAsync throw
            // OperationCanceledException, which is swallowed so the loop ends quietly.
            while (await timer.WaitForNextTickAsync(stop))
            {
                await TickAsync();
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Set to 1 by the first Dispose and read by Start.
    /// </summary>
    int m_disposed;

    void Dispose(bool disposing)
    {
        // Interlocked.Exchange lets only the first Dispose call, from any thread or the finalizer,
        // go on.
        if (Interlocked.Exchange(ref m_disposed, 1) != 0)
        {
            return;
        }

        // The finalizer passes false, so the token source is left alone there, because it may
        // already have been finalized itself.
        if (disposing)
        {
            m_stop?.Cancel();
            m_stop?.Dispose();
        }

        m_stop = null;
    }

    ~CalendarReminderScheduler() => Dispose(false);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
