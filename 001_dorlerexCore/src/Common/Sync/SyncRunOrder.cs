/*
 * Runs the order behind Sync Now: mail, then the calendars, then the tasks, one run at a time. Each
 * run takes a number when asked; a run that finds a newer number taken before its next stage was
 * superseded, so it skips the stages left, is recorded as Superseded and makes way for the newer
 * run, which waits its turn rather than overlapping it. The whole run reads as running in
 * SyncStatus, and the calendar follow-up of a changed inbox takes its turn like a run.
 */
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Sync;

/// <summary>
/// The one way a full sync is started: automatic, asked for, or for a new account.
/// </summary>
public sealed class SyncRunOrder
{
    private readonly ISyncStages m_stages;
    private readonly SyncStatus m_status;
    private readonly ILogger<SyncRunOrder> m_logger;
    /// <summary>
    /// Held while a run's stages or a calendar follow-up are under way, so they never overlap.
    /// </summary>
    private readonly SemaphoreSlim m_turn = new(1, 1);
    /// <summary>
    /// The number of the newest run asked for; a run whose own number is lower was superseded.
    /// </summary>
    private int m_newest;

    public SyncRunOrder(ISyncStages stages, SyncStatus status, ILogger<SyncRunOrder> logger)
    {
        m_stages = stages;
        m_status = status;
        m_logger = logger;
    }

    /// <summary>
    /// Runs mail, calendars and tasks in turn once the run before has stopped; <paramref name="asked"/> says the
    /// person asked for it and goes to the mail stage.
    /// </summary>
    public async Task RunAsync(bool asked)
    {
        var mine = Interlocked.Increment(ref m_newest);
        // Begun before the turn is awaited, so a run waiting behind another already reads as
        // running.
        using var running = m_status.Begin();

        await m_turn.WaitAsync();
        try
        {
            Func<Task>[] stages = [() => m_stages.SyncMailAsync(asked), m_stages.SyncCalendarsAsync, m_stages.SyncTasksAsync];
            foreach (var stage in stages)
            {
                // Checked before every stage, so a superseded run ends the stage it is in and no
                // more. Example: run 1 in its mail stage, run 2 asked: run 1 ends after mail as
                // Superseded, then run 2 does all three.
                if (Volatile.Read(ref m_newest) != mine)
                {
                    m_logger.LogInformation("Sync run {Run} was superseded by run {Newer}", mine, Volatile.Read(ref m_newest));
                    m_status.Record(SyncOutcome.Superseded, null);
                    return;
                }

                await stage();
            }
        }
        finally
        {
            m_turn.Release();
        }
    }

    /// <summary>The first sync of a new account: a full run, replacing one that started without it.</summary>
    public Task RunForNewAccountAsync() => RunAsync(false);

    /// <summary>The calendar stage alone, in its turn, after an inbox changed.</summary>
    public async Task FollowCalendarAsync()
    {
        await m_turn.WaitAsync();
        try
        {
            await m_stages.SyncCalendarsAsync();
        }
        finally
        {
            m_turn.Release();
        }
    }
}
