/*
 * Passes new-mail arrivals from ArrivalFeed to the interface as MailArrived notifications through
 * a NotificationQueue. It starts and stops in the same order as the alias relay: on start the
 * queue comes first, and on stop the event handler is detached first.
 */
using dorlerex.Core.Common.Sync;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Says to the UI that mail has arrived.
/// </summary>
public sealed class ArrivalRelay : IHostRelay
{
    private readonly ArrivalFeed m_arrivals;
    private readonly NotificationQueue<MailArrived> m_queue;

    public ArrivalRelay(ArrivalFeed arrivals, ILogger<ArrivalRelay> logger)
    {
        m_arrivals = arrivals;
        m_queue = new NotificationQueue<MailArrived>(Notifications.MailArrived, logger);
    }

    public void Start(JsonRpc rpc)
    {
        m_queue.Start(rpc);
        m_arrivals.Arrived += OnArrived;
    }

    public async Task StopAsync()
    {
        m_arrivals.Arrived -= OnArrived;
        await m_queue.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    private void OnArrived(ArrivalPass pass)
    {
        // A pass may hold several notifications; each becomes its own MailArrived post in pass
        // order, and a pass holding none posts nothing.
        foreach (Core.Common.Notifications.SystemNotification notification in pass.Notifications)
        {
            m_queue.Post(SyncNotificationMapper.ToArrived(notification));
        }
    }
}
