/*
 * Builds the German confirmation dialog shown before deleting mail. SubjectOf classifies the
 * selection, and Question puts together the title, text and button labels from it, worded by
 * whether mail goes to the trash or is removed permanently from the server.
 */
namespace dorlerex.Core.Features.Mail.Services;

public sealed record MailRemovalQuestion(
    string Title,
    string Message,
    string ConfirmLabel,
    string CancelLabel,
    string? StopAskingLabel);

public static class MailRemovalPrompt
{
    public const string CancelLabel = "Abbrechen";
    public const string StopAskingLabel = "Immer ohne Bestätigung löschen";

    /// <summary>
    /// Several rows always give Several, whatever the count; a single row is a Conversation only
    /// when it stands for more than one message.
    /// </summary>
    public static MailRemovalSubject SubjectOf(bool severalRows, int messages)
    {
        return severalRows
            ? MailRemovalSubject.Several
            : messages > 1 ? MailRemovalSubject.Conversation : MailRemovalSubject.Message;
    }

    public static MailRemovalQuestion Question(bool permanent, MailRemovalSubject subject, int count)
    {
        // The stop-asking label is offered only for moves to the trash and is null for permanent
        // deletion.
        return new MailRemovalQuestion(Title(permanent, subject), Message(permanent, subject, count),
            permanent ? "Endgültig löschen" : "Löschen", CancelLabel, permanent ? null : StopAskingLabel);
    }

    public static string Title(bool permanent, MailRemovalSubject subject)
    {
        if (permanent)
        {
            return "Endgültig löschen?";
        }

        return subject switch
        {
            MailRemovalSubject.Conversation => "Unterhaltung löschen?",
            MailRemovalSubject.Several => "Nachrichten löschen?",
            _ => "Nachricht löschen?"
        };
    }

    public static string Message(bool permanent, MailRemovalSubject subject, int count)
    {
        string place = permanent ? "unwiderruflich vom Server entfernt" : "in den Papierkorb verschoben";
        // Only Conversation and Several show the count; the single-message text ignores it.
        return subject switch
        {
            MailRemovalSubject.Conversation
                => $"Soll wirklich die gesamte Unterhaltung gelöscht werden? Alle {count} Nachrichten " +
                   $"werden {place}, auch die in anderen Ordnern.",
            MailRemovalSubject.Several => $"{count} Nachrichten werden {place}.",
            _ => "Die Nachricht wird " + place + "."
        };
    }
}
