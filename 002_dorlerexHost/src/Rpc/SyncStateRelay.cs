/*
 * Relays every SyncStatus change to the shell as a SyncStateChanged notice. SyncStatus raises its
 * event under its lock, so the handler only maps and enqueues. The queue is started before the
 * handler is hooked on, and the handler is removed before StopAsync stops it.
 */
using dorlerex.Core.Common.Sync;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Where syncing stands, relayed to the UI as it changes.
/// </summary>
public sealed class SyncStateRelay : IHostRelay
{
    private readonly SyncStatus m_status;
    private readonly NotificationQueue<SyncStateChanged> m_queue;

    public SyncStateRelay(SyncStatus status, ILogger<SyncStateRelay> logger)
    {
        m_status = status;
        m_queue = new NotificationQueue<SyncStateChanged>(Notifications.SyncState, logger);
    }

    public void Start(JsonRpc rpc)
    {
        m_queue.Start(rpc);
        m_status.Changed += OnChanged;
    }

    public async Task StopAsync()
    {
        m_status.Changed -= OnChanged;
        await m_queue.StopAsync();
    }

    public async ValueTask DisposeAsync()
        => await StopAsync();

    private void OnChanged(SyncState state)
        => m_queue.Post(SyncNotificationMapper.ToState(state));
}
