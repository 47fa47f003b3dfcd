/*
 * Holds the German text of the mail list screen as constants, plus two helpers that build text
 * from a title or a count.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Words the mail list screen shows around its rows, kept out of the component's page so they
/// are spelled once and the component tree reads as structure.
/// </summary>
public static class MailListWords
{
    public const string FetchingOlder = "Ältere Nachrichten werden geholt...";
    public const string NotSynchronised = "Nicht synchronisiert";
    public const string SendingSoon = "Sendet in Kürze";
    public const string WaitingForSignIn = "Wartet auf Anmeldung";
    public const string WaitingForConnection = "Wartet auf Verbindung";
    public const string Sending = "Wird gesendet";
    public const string NoRecipient = "Kein Empfänger";
    public const string NoSubject = "(Kein Betreff)";

    /// <summary>
    /// Says there are no older messages in the folder named <paramref name="title"/>.
    /// </summary>
    public static string NoOlder(string title)
    {
        // The title is inserted as given, and a null title interpolates as an empty string.
        return $"Keine älteren Nachrichten in {title}.";
    }

    /// <summary>
    /// "Nachricht" once, "Nachrichten" otherwise.
    /// </summary>
    public static string MessagesNoun(int count)
    {
        // Only exactly 1 takes the singular, so 0 or a negative count reads as plural: 0 gives
        // "Nachrichten".
        return count == 1 ? "Nachricht" : "Nachrichten";
    }
}
