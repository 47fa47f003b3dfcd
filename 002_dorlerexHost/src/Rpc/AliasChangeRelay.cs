/*
 * Forwards every Changed event from AliasStore to the interface as an AliasesChanged notification,
 * sent through a NotificationQueue.
 */
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Says to the UI that the aliases have changed.
/// </summary>
public sealed class AliasChangeRelay : IHostRelay
{
    private readonly AliasStore m_aliases;
    private readonly NotificationQueue<AliasesChanged> m_queue;

    public AliasChangeRelay(AliasStore aliases, ILogger<AliasChangeRelay> logger)
    {
        m_aliases = aliases;
        m_queue = new NotificationQueue<AliasesChanged>(Notifications.AliasesChanged, logger);
    }

    public void Start(JsonRpc rpc)
    {
        // The queue is started before the handler is attached, so no change is posted to a queue
        // that has not started.
        m_queue.Start(rpc);
        m_aliases.Changed += OnChanged;
    }

    public async Task StopAsync()
    {
        // The handler is detached first, so no new posts arrive while the queue is stopping.
        m_aliases.Changed -= OnChanged;
        await m_queue.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    private void OnChanged()
    {
        // The notification carries no data; it only says that some alias changed.
        m_queue.Post(new AliasesChanged());
    }
}
