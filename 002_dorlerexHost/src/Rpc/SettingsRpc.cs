/*
 * Serves the settings window: settings/view reads the whole catalogue with the options of every
 * choice and the current value of every keyed setting, and settings/set writes one value through
 * SettingsValues, answering Written with the stored value or Refused with the reason. Both map
 * through SettingsMapper.
 */
using dorlerex.Core.Features.Settings;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>The settings window, read whole and written a value at a time.</summary>
public sealed class SettingsRpc(SettingsValues values, ILogger<SettingsRpc> logger)
{
    private readonly SettingsValues m_values = values;
    private readonly ILogger<SettingsRpc> m_logger = logger;

    [JsonRpcMethod("settings/view")]
    public Task<SettingsView> ViewAsync(CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(m_logger, "settings/view", async () =>
        {
            // The options are asked on every view, since the sender's choice follows the accounts.
            Dictionary<string, IReadOnlyList<SettingChoice>> choicesOf = [];
            foreach (SettingEntry row in SettingsCatalogue.Sections.SelectMany(section => section.Groups).SelectMany(group => group.Rows))
            {
                if (row is { Key: { } key, Kind: SettingKind.Choice choice })
                    choicesOf[key] = await m_values.ChoicesOfAsync(choice, cancellationToken);
            }

            List<(string Key, SettingValue Value)> current = [];
            foreach (SettingEntry entry in SettingsCatalogue.KeyedEntries)
            {
                if (await m_values.ValueOfAsync(entry.Key!, cancellationToken) is { } value)
                    current.Add((entry.Key!, value));
            }

            return SettingsMapper.ToView(SettingsCatalogue.Sections, choicesOf, current);
        });

    [JsonRpcMethod("settings/set")]
    public Task<SettingSetAnswer> SetAsync(string key, SettingValueView value, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            m_logger,
            "settings/set",
            async () => SettingsMapper.ToAnswer(key, await m_values.WriteAsync(key, SettingsMapper.ToValue(value), cancellationToken)));
}
