/*
 * Turns every Changed event of CalendarChanges into an empty CalendarChanged post on a
 * NotificationQueue built with the Notifications.CalendarChanged name. Start must run with the
 * JsonRpc connection before anything is posted, and StopAsync undoes both steps in reverse order.
 */
using dorlerex.Core.Features.Calendars.Shaping;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
namespace dorlerex.Host.Rpc;
/// <summary>
/// I/we tell the frontend that calendar data changed, sending it no data:
/// the frontend asks again.
/// </summary>
public sealed class CalendarChangeRelay
    : IHostRelay, IAsyncDisposable
{
    private readonly CalendarChanges m_changes;
    private readonly NotificationQueue<CalendarChanged> m_queue;
    public CalendarChangeRelay(CalendarChanges changes, ILogger<CalendarChangeRelay> logger)
    {
        m_changes = changes;
        m_queue = new NotificationQueue<CalendarChanged>(Notifications.CalendarChanged, logger);
    }
    public void Start(JsonRpc rpc)
    {
        // The queue starts before the handler is attached, so no change can be posted to a queue
        // that is not yet running.
        m_queue.Start(rpc);
        m_changes.Changed += OnChanged;
    }
    public async Task StopAsync()
    {
        // The handler is detached before the queue stops, so no new post arrives while the queue
        // is stopping.
        m_changes.Changed -= OnChanged;
        await m_queue.StopAsync();
    }
    public async ValueTask DisposeAsync() => await StopAsync();
    /// <summary>
    /// No data is attached. Three changes in a row give three posts.
    /// </summary>
    private void OnChanged() => m_queue.Post(new CalendarChanged());
}
