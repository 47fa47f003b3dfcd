/*
 * Relays the store's writes under the shortcuts prefix to the shell as a ShortcutsChanged notice;
 * ShortcutOverrides has no event of its own and writes through the store. The notice carries
 * nothing, so a burst of writes, such as resetting them all, collapses into one while one is
 * pending. The queue is started before the handler is hooked on, and the handler is removed
 * before StopAsync stops it.
 */
using dorlerex.Core.Common.Settings;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Says to the UI that the keyboard shortcuts have changed.
/// </summary>
public sealed class ShortcutChangeRelay : IHostRelay
{
    private readonly ISettingsStore m_store;
    private readonly NotificationQueue<ShortcutsChanged> m_queue;

    public ShortcutChangeRelay(ISettingsStore store, ILogger<ShortcutChangeRelay> logger)
    {
        m_store = store;
        m_queue = new NotificationQueue<ShortcutsChanged>(Notifications.ShortcutsChanged, logger);
    }

    public void Start(JsonRpc rpc)
    {
        m_queue.Start(rpc);
        m_store.Changed += OnChanged;
    }

    public async Task StopAsync()
    {
        m_store.Changed -= OnChanged;
        await m_queue.StopAsync();
    }

    public async ValueTask DisposeAsync()
        => await StopAsync();

    private void OnChanged(string key)
    {
        if (key.StartsWith(SettingsKeys.ShortcutsPrefix, StringComparison.Ordinal))
            m_queue.Post(new ShortcutsChanged());
    }
}
