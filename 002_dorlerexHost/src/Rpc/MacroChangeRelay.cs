/*
 * Relays MacroStore's Changed event to the shell as a MacrosChanged notice. Each event posts one
 * notice. The queue is started before the handler is hooked on, and the handler is removed again
 * before StopAsync stops the queue.
 */
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Notices that macros have changed, in the background. The notice carries no macro with it.
/// </summary>
public sealed class MacroChangeRelay : IHostRelay
{
    private readonly MacroStore m_macros;
    private readonly NotificationQueue<MacrosChanged> m_queue;

    public MacroChangeRelay(MacroStore macros, ILogger<MacroChangeRelay> logger)
    {
        m_macros = macros;
        m_queue = new NotificationQueue<MacrosChanged>(Notifications.MacrosChanged, logger);
    }

    public void Start(JsonRpc rpc)
    {
        m_queue.Start(rpc);
        // Hooked on last, after the queue has the connection, so a change raised during Start has
        // somewhere to go.
        m_macros.Changed += OnChanged;
    }

    public async Task StopAsync()
    {
        // Removing the handler first means no notice is posted to a queue that is being stopped.
        m_macros.Changed -= OnChanged;
        await m_queue.StopAsync();
    }

    public async ValueTask DisposeAsync()
        => await StopAsync();

    private void OnChanged()
        => m_queue.Post(new MacrosChanged());
}
