/*
 * Forwards message changes to the shell as MessagesChanged notices. There are two sources: remote
 * changes from MessageContent, which carry one placement id or none, and placement lists from
 * PendingWriteChanges. Both handlers post into one queue. The queue is started before either
 * handler is hooked on, and both handlers are removed before StopAsync stops it.
 */
using dorlerex.Core.Features.Mail.Rendering;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Message changes in the background, off the threads those change from. The two sources are
/// <see cref="MessageContent"/> and <see cref="PendingWriteChanges"/>: what arrived from the server, and the
/// queued writes, which have to say against what they are posted.
/// </summary>
public sealed class MessageChangeRelay : IHostRelay
{
    private readonly MessageContent m_content;
    private readonly PendingWriteChanges m_queued;
    private readonly NotificationQueue<MessagesChanged> m_queue;

    public MessageChangeRelay(
        MessageContent content,
        PendingWriteChanges queued,
        ILogger<MessageChangeRelay> logger)
    {
        m_content = content;
        m_queued = queued;
        m_queue = new NotificationQueue<MessagesChanged>(Notifications.MessagesChanged, logger);
    }

    public void Start(JsonRpc rpc)
    {
        m_queue.Start(rpc);
        m_content.RemoteChanged += OnRemoteChanged;
        m_queued.PlacementsChanged += OnPlacementsChanged;
    }

    public async Task StopAsync()
    {
        // Both handlers are removed before the queue stops, so neither source can post to a queue
        // that is stopping.
        m_content.RemoteChanged -= OnRemoteChanged;
        m_queued.PlacementsChanged -= OnPlacementsChanged;
        await m_queue.StopAsync();
    }

    public async ValueTask DisposeAsync()
        => await StopAsync();

    /// <summary>
    /// A null placement id is posted as it is, in a notice that names no particular message.
    /// </summary>
    private void OnRemoteChanged(int? placementId)
        => m_queue.Post(new MessagesChanged(placementId));

    private void OnPlacementsChanged(IReadOnlyList<int> placementIds)
    {
        // One notice is posted per placement id, in list order. An empty list posts nothing.
        foreach (int placementId in placementIds)
            m_queue.Post(new MessagesChanged(placementId));
    }
}
