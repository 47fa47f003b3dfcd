namespace dorlerex.Core.Features.Settings;

/// <summary>
/// Eine wählbare Stufe einer Einstellung: die Id wird gespeichert, die Beschriftung angezeigt.
/// </summary>
public sealed record SettingChoice(string Id, string Label);
