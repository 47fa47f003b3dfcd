/*
 * Delays marking a conversation read until it has been shown long enough and its content has
 * arrived. Shown cancels any earlier dwell and starts a new one through BackgroundWork. The dwell
 * waits for the delay and then for Readable, and it runs the callback only if neither Left nor a
 * newer Shown cancelled it. The gate protects the two fields that identify the current dwell.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Settings;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///     How long a conversation must stand in the reading pane before it counts as read: the
///     <c>mail.read.delay</c> setting, one second by default. <see cref="Shown" /> starts the
///     count, and the conversation is marked read once the delay has passed and
///     <see cref="Readable" /> has reported its content. <see cref="Left" /> cancels the pending
///     count.
/// </summary>
public sealed class ReadDwell(
    ISettingsStore settings,
    TimeProvider time,
    BackgroundWork background,
    ILogger<ReadDwell> logger)
{
    readonly Lock m_gate = new();

    /// <summary>
    /// This is the current dwell's token source, or null when none is pending.
    /// </summary>
    CancellationTokenSource? m_running;

    /// <summary>
    /// This is the readable signal of the current dwell. Each Shown creates a new one, so a dwell
    /// never starts already released.
    /// </summary>
    TaskCompletionSource? m_readable;

    /// <summary>
    ///     The delay read from the store now, not captured at construction: a changed setting
    ///     applies to the next dwell, and a dwell already counting keeps the value it began with.
    /// </summary>
    public TimeSpan Delay => TimeSpan.FromSeconds(Math.Max(0, settings.GetInt("mail.read.delay", 1)));

    /// <summary>
    ///     Starts the dwell for the conversation now standing in the reading pane.
    /// </summary>
    public void Shown(Func<Task> markSeen)
    {
        ArgumentNullException.ThrowIfNull(markSeen);

        var source = new CancellationTokenSource();
        // Continuations run asynchronously, so completing this inside the gate in Readable does
        // not resume DwellAsync on that thread while the gate is held.
        var readable = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using (m_gate.EnterScope())
        {
            m_running?.Cancel();
            m_running = source;
            m_readable = readable;
        }

        background.Hold(DwellAsync(Delay, markSeen, source, readable.Task), "the read dwell");
    }

    /// <summary>
    ///     Says the most recent standing has its content, so the dwell counts.
    /// </summary>
    public void Readable()
    {
        using (m_gate.EnterScope())
        {
            // TrySetResult makes repeated calls harmless. A Readable that arrives before the delay
            // ends is kept, so the dwell finishes as soon as the delay does. With no pending
            // dwell, nothing happens.
            m_readable?.TrySetResult();
        }
    }

    /// <summary>
    ///     Stops the pending count. Reports whether there was one to stop.
    /// </summary>
    public bool Left()
    {
        using (m_gate.EnterScope())
        {
            var source = m_running;
            source?.Cancel();
            m_running = null;
            m_readable = null;
            // This returns true only while a dwell is pending. A dwell that has already marked the
            // conversation cleared the fields, so a later Left returns false.
            return source is not null;
        }
    }

    async Task DwellAsync(TimeSpan delay, Func<Task> markSeen, CancellationTokenSource source, Task readable)
    {
        var token = source.Token;
        try
        {
            // A delay of zero, which is also what a negative setting becomes, skips the timer and
            // waits only for Readable.
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, time, token);
            }

            await readable.WaitAsync(token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        using (m_gate.EnterScope())
        {
            // This is checked again under the gate. A Left or Shown that cancels after the waits
            // end but before this point must still prevent the marking.
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (ReferenceEquals(m_running, source))
            {
                m_running = null;
                m_readable = null;
            }
        }

        try
        {
            // The callback runs outside the gate. Its failure is logged and not rethrown, so the
            // held background task does not fault.
            await markSeen();
        }
        catch (Exception error)
        {
            logger.LogError(error, "Marking a conversation read after the dwell failed");
        }
    }
}
