/*
 * The rule Sync Now rests on: one run at a time, mail then calendars then tasks, and a run asked
 * for while another is under way makes the older one stop after its current stage as Superseded.
 * Runs the real order over stages that record what they were asked.
 */
namespace dorlerex.Tests.Mail;

using dorlerex.Core.Common.Sync;
using Microsoft.Extensions.Logging.Abstractions;

public sealed class SyncRunOrderTests
{
    [Fact]
    public async Task NewerRun_WaitsItsTurn_AndTheRunItReplacedEndsSuperseded()
    {
        var stages = new Stages();
        var status = new SyncStatus();
        var order = new SyncRunOrder(stages, status, NullLogger<SyncRunOrder>.Instance);

        var older = order.RunAsync(false);
        var newer = order.RunAsync(true);

        // The newer run waits while the older one is in its mail stage.
        Assert.Equal(["mail False"], stages.Calls);
        Assert.True(status.Current.Running);

        stages.FirstMail.SetResult();
        await Task.WhenAll(older, newer);

        Assert.Equal(["mail False", "mail True", "calendars", "tasks"], stages.Calls);
        Assert.Equal(1, stages.MostAtOnce);
        Assert.Equal(SyncOutcome.Superseded, status.Current.LastOutcome);
        Assert.False(status.Current.Running);
    }

    /// <summary>Stages whose first mail stage lasts until it is let go.</summary>
    private sealed class Stages : ISyncStages
    {
        private int m_atOnce;

        public TaskCompletionSource FirstMail { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public List<string> Calls { get; } = [];

        public int MostAtOnce { get; private set; }

        public Task SyncMailAsync(bool asked) => StageAsync($"mail {asked}", Calls.Count == 0 ? FirstMail.Task : Task.CompletedTask);

        public Task SyncCalendarsAsync() => StageAsync("calendars", Task.CompletedTask);

        public Task SyncTasksAsync() => StageAsync("tasks", Task.CompletedTask);

        private async Task StageAsync(string call, Task lasting)
        {
            lock (Calls)
            {
                Calls.Add(call);
                MostAtOnce = Math.Max(MostAtOnce, ++m_atOnce);
            }

            await lasting;
            lock (Calls)
            {
                m_atOnce--;
            }
        }
    }
}
