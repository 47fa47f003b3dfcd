/*
 * Forwards every MailListUpdate raised by MailListSessions to the shell as a ListsChanged notice,
 * built by ListMapper.ToChanged. The queue is started before the handler is hooked on, and
 * StopAsync unhooks it before stopping the queue.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>Open list changes in the background. See <see cref="MailListUpdate"/>.</summary>
public sealed class ListChangeRelay : IHostRelay
{
    private readonly MailListSessions m_lists;
    private readonly NotificationQueue<ListsChanged> m_queue;

    public ListChangeRelay(MailListSessions lists, ILogger<ListChangeRelay> logger)
    {
        m_lists = lists;
        m_queue = new NotificationQueue<ListsChanged>(Notifications.ListsChanged, logger);
    }

    public void Start(JsonRpc rpc)
    {
        m_queue.Start(rpc);
        m_lists.Changed += OnChanged;
    }

    public async Task StopAsync()
    {
        // Unhooking first means no update can be posted to the queue while it is being stopped.
        m_lists.Changed -= OnChanged;
        await m_queue.StopAsync();
    }

    public async ValueTask DisposeAsync()
        => await StopAsync();

    private void OnChanged(MailListUpdate update)
        => m_queue.Post(ListMapper.ToChanged(update));
}
