/*
 * Runs automatic mail syncs on a one-shot timer that each tick re-arms, either for the user's
 * interval or for a short re-check while syncing is off. Ticks are handed to BackgroundWork, and a
 * tick is skipped while a run is under way.
 */
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Sync;

public sealed class MailSyncScheduler : IDisposable {
    private readonly SyncRunOrder m_order;
    private readonly SyncStatus m_status;
    private readonly dorlerex.Core.Common.Settings.ISettingsStore m_settings;
    private readonly TimeProvider m_time;
    private readonly dorlerex.Core.Common.Async.BackgroundWork m_background;
    private readonly ILogger<MailSyncScheduler> m_logger;
    /// <summary>
    /// Null until Start and again after Dispose; TickAsync re-arms it only while it is set.
    /// </summary>
    private ITimer? m_timer;

    /// <summary>
    /// Used when the mail.sync.interval setting is absent.
    /// </summary>
    public const int DefaultMinutes = 10;

    /// <summary>How long after a start the first automatic run waits, so startup work settles first.</summary>
    public static readonly TimeSpan FirstRunAfter = TimeSpan.FromSeconds(3);

    /// <summary>How often the switch is read again while it stands at Off.</summary>
    public static readonly TimeSpan ManualRecheck = TimeSpan.FromMinutes(1);

    public MailSyncScheduler(
        SyncRunOrder order,
        SyncStatus status,
        dorlerex.Core.Common.Settings.ISettingsStore settings,
        TimeProvider time,
        dorlerex.Core.Common.Async.BackgroundWork background,
        ILogger<MailSyncScheduler> logger
    ) {
        m_order = order;
        m_status = status;
        m_settings = settings;
        m_time = time;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>
    /// How often the automatic run comes up for <paramref name="minutes"/>, or <see langword="null"/> when the switch
    /// stands at off — Manual.
    /// </summary>
    public static TimeSpan? IntervalFor(int minutes) => minutes >= 1 ? TimeSpan.FromMinutes(minutes) : null;

    /// <summary>
    /// Starts the automatic runs: the first comes up shortly after the application begins, the switch is re-read
    /// before each one, and a run already under way is not started again.
    /// </summary>
    public void Start() {
        // A second Start is ignored, so only one timer ever exists.
        if (m_timer is not null) {
            return;
        }

        // The period is infinite, so the timer fires once; each tick then sets its own next due
        // time.
        m_timer = m_time.CreateTimer(
            _ => m_background.Hold(TickAsync(), "the timed sync"),
            null,
            FirstRunAfter,
            Timeout.InfiniteTimeSpan
        );
    }

    /// <summary>
    /// One scheduling decision: read the switch, arrange the next run, and start this one unless a run already is.
    /// At Off there is no sync; the switch is asked again after a short wait, so flipping it back on takes effect on
    /// its own.
    /// </summary>
    public async Task TickAsync() {
        var interval = IntervalFor(m_settings.GetInt("mail.sync.interval", DefaultMinutes));
        // The timer is re-armed before the sync starts, so the next tick counts from this tick's
        // start. With 10 minutes and a 12-minute run, the next tick arrives mid-run and is skipped
        // below.
        m_timer?.Change(interval ?? ManualRecheck, Timeout.InfiniteTimeSpan);
        if (interval is null) {
            return;
        }

        if (m_status.Current.Running) {
            m_logger.LogInformation("Skipped an automatic sync: a run is already under way");
            return;
        }

        await m_order.RunAsync(false);
    }

    /// <summary>Stops the timer; no tick is due after this returns.</summary>
    public void Dispose() {
        // Clearing the field also stops a tick still in progress from re-arming the timer.
        m_timer?.Dispose();
        m_timer = null;
    }
}
