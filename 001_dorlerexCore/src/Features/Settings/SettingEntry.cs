namespace dorlerex.Core.Features.Settings;

/// <summary>
/// Eine Zeile der Einstellungsliste.
/// </summary>
/// <param name="Key">Der Schlüssel im Speicher.</param>
/// <param name="Label">Der angezeigte Name der Zeile.</param>
/// <param name="Hint">Der Hinweistext zur Zeile.</param>
/// <param name="Kind">Die Art der Zeile.</param>
public sealed record SettingEntry(string Key, string Label, string Hint, SettingKind Kind);
