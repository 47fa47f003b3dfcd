/*
 * Models a setting's value as one of three closed variants: an on/off flag, a chosen option's id,
 * or a whole number.
 */
namespace dorlerex.Core.Features.Settings;

/// <summary>
/// Der Wert einer Einstellung — abgeschlossene Varianten ohne Handler-Berührung.
/// </summary>
public abstract record SettingValue
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a switch over these three
    /// variants covers every case.
    /// </summary>
    private SettingValue() { }

    /// <summary>Ein An/Aus-Umschalter.</summary>
    public sealed record Toggle(bool On) : SettingValue;

    /// <summary>Eine Auswahl aus begrenzten Möglichkeiten.</summary>
    public sealed record Choice(string Id) : SettingValue;

    /// <summary>Ein ganzzahliger Wert innerhalb einer Bandbreite.</summary>
    public sealed record Range(int Value) : SettingValue;
}
