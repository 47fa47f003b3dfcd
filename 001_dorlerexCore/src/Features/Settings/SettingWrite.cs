/*
 * Reports the outcome of a request to change a setting: either the value that now holds, or a
 * refusal carrying text ready to show the user. SettingWriteText holds the fixed refusal texts.
 * UnknownValue names the setting in quotes when a label is passed, and otherwise falls back to a
 * generic sentence.
 */
namespace dorlerex.Core.Features.Settings;

/// <summary>
/// Das Ergebnis einer <see cref="SettingCommands"/>-Bitte.
/// </summary>
public abstract record SettingWrite
{
    /// <summary>
    /// Private, so Written and Refused stay the only outcomes a caller has to handle.
    /// </summary>
    private SettingWrite() { }

    /// <summary>Die Einstellung wurde neu bestimmt.</summary>
    public sealed record Written(SettingValue Value) : SettingWrite;

    /// <summary>
    /// Die Einstellung gibt es, doch sie lässt sich jetzt nicht bestimmen.
    /// <paramref name="Message"/> ist ein fertiger Benutzertext zur Anzeige —
    /// eine Bitte, sich beim Konto anzumelden, kein Defekt.
    /// </summary>
    public sealed record Refused(string Message) : SettingWrite;
}

/// <summary>
/// Die festen Texte, die Koordinatoren zur <see cref="SettingWrite"/>-Entscheidung ablegen.
/// </summary>
public static class SettingWriteText
{
    /// <summary>Die Einstellung, die der Aufruf benannte, kennt der Dienst nicht.</summary>
    public const string UnknownSetting = "Diese Einstellung gibt es nicht.";

    /// <summary>Der Wert liegt außerhalb der Möglichkeiten der Einstellung.</summary>
    public static string UnknownValue(string? label) => label is { } named
        ? $"Diesen Wert kennt die Einstellung \"{named}\" nicht."
        : "Diesen Wert kennt die Einstellung nicht.";
}
