/*
 * Turns three MailFolderQuery events into FoldersChanged notifications, each tagged with the
 * matching reason, and sends them to the client through a NotificationQueue bound to the JSON-RPC
 * link. Handlers are attached only in Start, so nothing is posted before the queue runs.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;

using Microsoft.Extensions.Logging;

using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Relays the host-side folder watches to the client as <see cref="Notifications.FoldersChanged"/>.
/// </summary>
public sealed class FolderChangeRelay(MailFolderQuery folders, ILogger<FolderChangeRelay> logger)
    : IHostRelay, IAsyncDisposable
{
    /// <summary>
    /// The handlers below only post to this queue and never call the client directly.
    /// </summary>
    private readonly NotificationQueue<FoldersChanged> m_queue = new(Notifications.FoldersChanged, logger);

    public void Start(JsonRpc rpc)
    {
        // The queue is started before the handlers are attached, so the first event already finds
        // it running.
        m_queue.Start(rpc);
        folders.CountsChanged  += OnCountsChanged;
        folders.FolderAppeared += OnFolderAppeared;
        folders.FoldersWritten += OnFoldersWritten;
    }

    public async Task StopAsync()
    {
        // Handlers are removed first, so no event posts into a queue that is stopping.
        folders.CountsChanged  -= OnCountsChanged;
        folders.FolderAppeared -= OnFolderAppeared;
        folders.FoldersWritten -= OnFoldersWritten;
        await m_queue.StopAsync();
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private void OnCountsChanged() =>
        m_queue.Post(new FoldersChanged(FoldersChangeReason.Counts));

    private void OnFolderAppeared() =>
        m_queue.Post(new FoldersChanged(FoldersChangeReason.Appeared));

    private void OnFoldersWritten() =>
        m_queue.Post(new FoldersChanged(FoldersChangeReason.Written));
}
