/*
 * Describes how a choice setting is stored, as a closed set of variants. Steps holds a mapping
 * from stored value to step index, whose shape matches the IndexOf methods of the step option
 * classes.
 */
namespace dorlerex.Core.Features.Settings;

/// <summary>
/// Wo eine wählbare Einstellung gespeichert wird: als Index in eine feste Stufenreihe
/// oder als Zeilen-Id einer Liste.
/// </summary>
public abstract record SettingChoiceStorage
{
    /// <summary>
    /// Being private, this constructor allows only the nested records to derive, so Steps, Account
    /// and Names are the only variants.
    /// </summary>
    private SettingChoiceStorage()
    {
    }

    /// <summary>
    /// Stufenreihe: der gespeicherte Wert wird auf den Index seiner Stufe abgebildet.
    /// </summary>
    public sealed record Steps(Func<int, int> IndexOf) : SettingChoiceStorage;

    /// <summary>Zeilen-Id eines Kontos im Speicher.</summary>
    public sealed record Account : SettingChoiceStorage;

    /// <summary>
    /// Zeilen-Id im Speicher, beschriftet mit dem Namen der Zeile.
    /// </summary>
    public sealed record Names(IReadOnlyDictionary<string, string> NameOf) : SettingChoiceStorage;
}
