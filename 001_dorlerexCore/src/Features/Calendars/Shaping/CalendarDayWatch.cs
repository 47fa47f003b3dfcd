/*
 * Keeps the current local day and raises DayChanged when it moves. The constructor reads the day
 * from the TimeProvider. Start launches a background loop that calls Look through a logging
 * wrapper once every Tick, on a PeriodicTimer driven by the same provider. Look compares a fresh
 * day with the stored one under m_lock, swaps it, and raises the event outside the lock. Callers
 * may also call Look directly. Dispose cancels the loop, and after that Start never runs again.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Calendar;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// Tells the interested when the calendar's day changes, around the clock.
/// </summary>
public sealed class CalendarDayWatch : IDisposable
{
    /// <summary>
    /// How often the day is looked at. One minute cannot be slower than the watch has to
    /// answer, and is as cheap as it may be made.
    /// </summary>
    public static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    private readonly TimeProvider m_time;
    private readonly BackgroundWork m_background;
    private readonly ILogger<CalendarDayWatch> m_logger;
    /// <summary>
    /// Guards m_day between the timer loop, direct Look calls and readers of Today.
    /// </summary>
    private readonly Lock m_lock = new();

    private DateOnly m_day;
    /// <summary>
    /// Non-null from Start until Dispose, and Start uses it as its started flag.
    /// </summary>
    private CancellationTokenSource? m_stop;
    /// <summary>
    /// 0 while live, 1 once disposed; set only through Interlocked.Exchange.
    /// </summary>
    private int m_disposedValue;

    public CalendarDayWatch(
        TimeProvider time,
        BackgroundWork background,
        ILogger<CalendarDayWatch> logger)
    {
        m_time = time;
        m_background = background;
        m_logger = logger;
        // Seeds the day, so the first tick raises nothing unless the date has really moved since
        // construction.
        m_day = DayOf(time);
    }

    ~CalendarDayWatch()
    {
        // With false, the finalizer leaves the token source alone and only marks the watch
        // disposed.
        InternalDispose(disposing: false);
    }

    /// <summary>
    /// Raised with the former and the new day when the day has changed.
    /// </summary>
    public event Action<DateOnly, DateOnly>? DayChanged;

    /// <summary>
    /// The day as last seen.
    /// </summary>
    public DateOnly Today
    {
        get
        {
            lock (m_lock)
            {
                return m_day;
            }
        }
    }

    /// <summary>
    /// To be started where the life of the application is, the watch outliving the watched.
    /// Starting it twice is none at all.
    /// </summary>
    public void Start()
    {
        if (m_stop != null || Volatile.Read(ref m_disposedValue) != 0)
        {
            return;
        }

        m_stop = new CancellationTokenSource();
        // The loop gets this source's token, so Dispose is what ends it.
        m_background.Hold(RunAsync(m_stop.Token), "the watch over the calendar's day");
    }

    /// <summary>
    /// Looks at the day and tells the interested if it has changed.
    /// </summary>
    public void Look()
    {
        // Read outside the lock. Because the compare and swap happen inside it, two concurrent
        // Looks that see the same new day raise the change once.
        DateOnly now = DayOf(m_time);

        DateOnly was;
        lock (m_lock)
        {
            // Equality only, so a clock set back a day also raises, with was later than now.
            if (now == m_day)
            {
                return;
            }

            was = m_day;
            m_day = now;
        }

        m_logger.LogInformation("The day has changed from {Was} to {Now}", was, now);

        // Raised after the lock is released, so a slow handler does not hold up readers of Today.
        DayChanged?.Invoke(was, now);
    }

    #region IDisposable
    public void Dispose()
    {
        InternalDispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void InternalDispose(bool disposing)
    {
        // Only the first call gets past here, whether it comes from Dispose or the finalizer.
        if (Interlocked.Exchange(ref m_disposedValue, 1) != 0)
        {
            return;
        }

        if (disposing)
        {
            m_stop?.Cancel();
            m_stop?.Dispose();
        }

        m_stop = null;
    }
    #endregion

    private static DateOnly DayOf(TimeProvider time)
    {
        // Both the instant and the zone come from the provider, so a fake TimeProvider controls
        // the day fully.
        return LocalDayRule.DayOf(time.GetUtcNow(), time.LocalTimeZone);
    }

    private void LookOnPool()
    {
        try
        {
            // Catching here keeps a throwing handler from faulting RunAsync, which would stop all
            // later ticks.
            Look();
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Saying the change of day failed");
        }
    }

    /// <summary>
    /// Counts the day until it is to vanish with the life of the application.
    /// </summary>
    private async Task RunAsync(CancellationToken stop)
    {
        using PeriodicTimer timer = new(Tick, m_time);

        try
        {
            // The first look comes one Tick after Start, not at once. Cancelling the token throws
            // OperationCanceledException, which is caught below.
            while (await timer.WaitForNextTickAsync(stop))
            {
                LookOnPool();
            }
        }
        catch (OperationCanceledException)
        {
            // Down with the application.
        }
    }
}
