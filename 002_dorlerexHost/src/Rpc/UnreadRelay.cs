/*
 * Relays every change of the unread count UnreadWatcher keeps to the shell as an UnreadChanged
 * notice carrying the new count. The queue is started before the handler is hooked on, and the
 * handler is removed before StopAsync stops it.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// The unread count, relayed to the UI as it changes.
/// </summary>
public sealed class UnreadRelay : IHostRelay
{
    private readonly UnreadWatcher m_unread;
    private readonly NotificationQueue<UnreadChanged> m_queue;

    public UnreadRelay(UnreadWatcher unread, ILogger<UnreadRelay> logger)
    {
        m_unread = unread;
        m_queue = new NotificationQueue<UnreadChanged>(Notifications.UnreadChanged, logger);
    }

    public void Start(JsonRpc rpc)
    {
        m_queue.Start(rpc);
        m_unread.Changed += OnChanged;
    }

    public async Task StopAsync()
    {
        m_unread.Changed -= OnChanged;
        await m_queue.StopAsync();
    }

    public async ValueTask DisposeAsync()
        => await StopAsync();

    private void OnChanged(int unread)
        => m_queue.Post(new UnreadChanged(unread));
}
