/*
 * Holds the fixed German texts of the compose window: status lines after a save, send or delete,
 * refusals before saving or sending, the close and delete dialogs, and failure prefixes that the
 * compose services join with the reason of a failure.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The words the compose window and its short messages are built from — the draft save, the send, the delete,
/// the close and delete dialogs, and the failures.
/// </summary>
public static class ComposeWords
{
    public const string Saved = "Als Entwurf gesichert.";
    public const string Sent = "Gesendet.";

    /// <summary>
    /// Two queued states: one for sending right away, and one for sending once the client is
    /// connected again.
    /// </summary>
    public const string SendQueued = "Wird gesendet.";

    public const string SendQueuedOffline = "Wird gesendet, sobald dorlerex verbunden ist.";

    public const string Deleted = "Entwurf gelöscht.";

    /// <summary>
    /// The first refusal applies to saving; the other three are the ones ComposeSendRule.Refusal
    /// returns for sending.
    /// </summary>
    public const string NoAccountToSave = "Ohne Konto lässt sich kein Entwurf sichern.";
    public const string NoAccountToSend = "Bitte ein Konto zum Senden auswählen.";
    public const string NoRecipient = "Bitte mindestens einen Empfänger angeben.";
    public const string MalformedRecipient = "Eine Empfängeradresse ist ungültig.";

    public const string Saving = "Wird gesichert...";

    public const string Sending = "Wird gesendet...";

    public const string CloseTitle = "Entwurf sichern?";
    /// <summary>
    /// The close dialog uses the first text for a draft never saved and the second for a saved
    /// draft changed since, where discarding goes back to the last saved version.
    /// </summary>
    public const string CloseMessageNew = "Der Entwurf ist noch nicht gesendet. Soll er im Ordner Entwürfe gesichert oder verworfen werden?";
    public const string CloseMessageSaved = "Seit dem letzten Sichern wurde der Entwurf geändert. Verwerfen stellt den zuletzt gesicherten Entwurf wieder her.";
    public const string CloseSave = "Entwurf sichern";
    public const string CloseDiscard = "Verwerfen";

    public const string ChangesDiscarded = "Änderungen verworfen.";

    public const string DeleteTitle = "Entwurf löschen?";
    public const string DeleteMessage = "Der gesicherte Entwurf wird im Ordner Entwürfe gelöscht. Das lässt sich nicht zurücknehmen.";

    /// <summary>For a draft that was never saved.</summary>
    public const string LocalDeleteMessage = "Der Entwurf wird gelöscht. Das lässt sich nicht zurücknehmen.";
    public const string DeleteConfirm = "Löschen";

    public const string SenderNotOffered = "Dieses Konto gibt es nicht.";

    public const string SignatureKept = "Die Signatur ist bearbeitet und bleibt, wie sie ist.";

    // The failure prefixes paired with the reason of the failure.
    public const string SaveFailed = "Entwurf konnte nicht gesichert werden";
    public const string SendFailed = "Senden fehlgeschlagen";
    public const string DeleteFailed = "Entwurf konnte nicht gelöscht werden";
    public const string OpenFailed = "Entwurf konnte nicht geöffnet werden";
    /// <summary>
    /// ComposeSeeds also uses this prefix for a failed single-message forward.
    /// </summary>
    public const string AnswerFailed = "Nachricht konnte nicht geladen werden";
    public const string ForwardFailed = "Weiterleiten fehlgeschlagen";

    /// <summary>
    /// The refusals of a multi-message forward: the messages are too large together, or none of
    /// them is held locally.
    /// </summary>
    public const string ForwardTooLarge = "Die gewählten Nachrichten sind zusammen zu groß zum Weiterleiten.";

    public const string NoneHeldLocally = "Keine der gewählten Nachrichten liegt lokal vor.";

    /// <summary>
    /// A second send refused while the first is still under way.
    /// </summary>
    public const string BeingSent = "Die Nachricht wird bereits gesendet.";

    /// <summary>
    /// Subjects are joined with commas; an empty list leaves only the prefix.
    /// </summary>
    public static string NotHeldLocally(IEnumerable<string> subjects) => "Nicht angehängt, weil lokal nicht vorhanden: " + string.Join(", ", subjects);
}
