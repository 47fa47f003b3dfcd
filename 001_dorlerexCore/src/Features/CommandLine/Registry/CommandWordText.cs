/*
 * Keeps the German sentences that the alias and macro word commands show the user. Fixed messages
 * are constants. Taken, NotStored and NotRemoved build a sentence with the user's word placed in
 * double quotes.
 */
namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// Die Sätze, die die Wortbefehle dem Nutzer sagen: was ein Alias erfüllen
/// muss, dass ein Wort schon vergeben ist, und warum ein Wort weder
/// gespeichert noch entfernt wurde.
/// </summary>
public static class CommandWordText
{
    /// <summary>
    /// "Ein Alias ist genau ein Wort, ohne Leerzeichen."
    /// </summary>
    public const string AliasNotOneWord = "Ein Alias ist genau ein Wort, ohne Leerzeichen.";

    /// <summary>
    /// "Diesen Befehl gibt es nicht."
    /// </summary>
    public const string UnknownCommand = "Diesen Befehl gibt es nicht.";

    /// <summary>
    /// Die Fehlerzeile, wenn ein Wort schon vergeben ist: das Wort steht so
    /// im Satz, wie es der Nutzer geschrieben hat, danach, wem es gehört.
    /// </summary>
    public static string Taken(string word, string owner)
    {
        // The word and owner are inserted exactly as given. For example, Taken("ls", "Ordner")
        // gives "\"ls\" gehört schon zu Ordner.".
        return $"\"{word}\" gehört schon zu {owner}.";
    }

    /// <summary>
    /// Die Fehlerzeile, wenn ein Wort nicht gespeichert werden konnte.
    /// </summary>
    public static string NotStored(string word)
    {
        // NotRemoved uses the same form. For example, NotStored("x") gives "\"x\" konnte nicht
        // gespeichert werden.".
        return "\"" + word + "\" konnte nicht gespeichert werden.";
    }

    /// <summary>
    /// Die Fehlerzeile, wenn ein Wort nicht entfernt werden konnte.
    /// </summary>
    public static string NotRemoved(string word)
    {
        return "\"" + word + "\" konnte nicht entfernt werden.";
    }

    /// <summary>
    /// "Ein Makro braucht genau ein Wort als Namen."
    /// </summary>
    public const string MacroNotOneWord = "Ein Makro braucht genau ein Wort als Namen.";

    public const string EmptyLine = "Die Zeile ist leer.";

    public const string NoCommand = "Die Zeile nennt keinen Befehl.";

    public const string LineCannotBeBuilt = "Diese Zeile lässt sich nicht mehr aufbauen. Sie kann neu geschrieben werden.";

    public const string CommandGone = "Befehl gibt es nicht mehr";
}
