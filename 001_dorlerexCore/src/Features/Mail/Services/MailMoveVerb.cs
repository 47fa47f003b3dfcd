/*
 * Each verb pairs a destination folder with the texts shown after a move: a sentence builder for
 * what moved, a prefix for when nothing moved, an English log text and a German failure prefix.
 * Archive, Trash, DeleteForever and Restore are shared instances, while File builds a new verb for
 * each destination. Callers move to Destination, then word the result with Said or pass
 * NothingDone and Failed to MailMoveWords.
 */
using static dorlerex.Core.Features.Mail.Services.MailMoveWords;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What each named move means: where it goes and what the user hears afterwards.
/// </summary>
public sealed class MailMoveVerb {
    /// <summary>
    /// The sentence builder each verb supplies; only Archive's builder uses oneConversation, and
    /// the Trash, DeleteForever and Restore builders ignore it and count messages.
    /// </summary>
    private readonly Func<MailMoveOutcome, bool, string> m_said;

    private MailMoveVerb(Func<MailMoveOutcome, bool, string> said, string nothingDone,
        MailFolderTarget destination, string logged, string failed) {
        m_said = said;
        NothingDone = nothingDone;
        Destination = destination;
        Logged = logged;
        Failed = failed;
    }

    /// <summary>
    /// Archive's builder: with oneConversation set it gives "Konversation archiviert.", otherwise a
    /// count such as Moved 3 gives "3 Nachrichten archiviert."
    /// </summary>
    private static string Counted(MailMoveOutcome outcome, bool oneConversation) =>
        MailMoveWords.Said(oneConversation, outcome.Moved, "archiviert");

    public string NothingDone { get; }
    public MailFolderTarget Destination { get; }
    public string Logged { get; }
    public string Failed { get; }

    public string Said(MailMoveOutcome outcome, bool oneConversation) =>
        m_said(outcome, oneConversation);

    /// <summary>
    /// Built per call because the destination differs for each filing; the outcome sentence comes
    /// from MailFilingWords.Moved.
    /// </summary>
    public static MailMoveVerb File(MailFolderTarget destination) => new(
        MailFilingWords.Moved, "Nichts verschoben", destination,
        "Filing failed", "Verschieben fehlgeschlagen");

    public static MailMoveVerb Archive { get; } = new(Counted, "Nichts archiviert",
        new MailFolderTarget.Role(MailFolderRole.Archive),
        "Archiving failed", "Archivieren fehlgeschlagen");

    /// <summary>
    /// Moved 1 gives the singular sentence; every other count, zero included, takes the numbered
    /// form.
    /// </summary>
    public static MailMoveVerb Trash { get; } = new((outcome, _) => outcome.Moved == 1
            ? "In den Papierkorb verschoben."
            : $"{outcome.Moved} Nachrichten in den Papierkorb verschoben.",
        "Nichts gelöscht", new MailFolderTarget.Role(MailFolderRole.Trash),
        "Deleting failed", "Löschen fehlgeschlagen");

    public static MailMoveVerb DeleteForever { get; } = new((outcome, _) => outcome.Moved == 1
            ? "Endgültig gelöscht."
            : $"{outcome.Moved} Nachrichten endgültig gelöscht.",
        "Nichts gelöscht", new MailFolderTarget.Role(MailFolderRole.Trash),
        "Deleting failed", "Löschen fehlgeschlagen");

    public static MailMoveVerb Restore { get; } = new((outcome, _) => outcome.Moved == 1
            ? "In den Posteingang zurückgelegt."
            : $"{outcome.Moved} Nachrichten in den Posteingang zurückgelegt.",
        "Nichts wiederhergestellt", new MailFolderTarget.Role(MailFolderRole.Inbox),
        "Restoring failed", "Wiederherstellen fehlgeschlagen");
}
