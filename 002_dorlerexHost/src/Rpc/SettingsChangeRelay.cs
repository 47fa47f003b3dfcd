/*
 * Relays every setting the store writes to the shell as a SettingValueEntry, with the value read
 * back through SettingsValues in the form the settings window shows. Reading is asynchronous, so
 * each read is handed to BackgroundWork; a key the catalogue does not know (a shortcut, say) has no
 * such value and sends nothing. The queue is started before the handler is hooked on, and the
 * handler is removed before StopAsync stops it.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Features.Settings;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Says to the UI which setting changed, and to what.
/// </summary>
public sealed class SettingsChangeRelay : IHostRelay
{
    private readonly ISettingsStore m_store;
    private readonly SettingsValues m_values;
    private readonly BackgroundWork m_background;
    private readonly NotificationQueue<SettingValueEntry> m_queue;

    public SettingsChangeRelay(
        ISettingsStore store,
        SettingsValues values,
        BackgroundWork background,
        ILogger<SettingsChangeRelay> logger)
    {
        m_store = store;
        m_values = values;
        m_background = background;
        m_queue = new NotificationQueue<SettingValueEntry>(Notifications.SettingsChanged, logger);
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
        => m_background.Hold(PostAsync(key), "the changed setting " + key);

    private async Task PostAsync(string key)
    {
        if (await m_values.ValueOfAsync(key) is { } value)
            m_queue.Post(SettingsMapper.ToEntry(key, value));
    }
}
