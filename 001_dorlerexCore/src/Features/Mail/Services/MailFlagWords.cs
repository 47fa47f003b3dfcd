/*
 * Builds the German sentences for flag changes. Said combines a subject, chosen by conversation or
 * count, with the phrase from Done. Failure picks a fixed text for a missing message or a rebuilt
 * folder; otherwise it quotes the exception's message after the Failed phrase. Done has its own
 * wording for Seen and Answered, and every other flag falls to the plain markiert pair. Example:
 * Said(Seen, true, false, 2) gives "2 Nachrichten als gelesen markiert."
 */
using dorlerex.Core.Common.Notifications;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Speech for a flag change: what the completion band confirms, and what the repair notification
/// says when a write could not happen. Both request surfaces — selection and preview — say their
/// outcome here.
/// </summary>
public static class MailFlagWords
{
    /// <summary>"Eine Nachricht markiert." The conversation case: what is being set is
    /// what the reader set — one set toggles, so one report.</summary>
    public static string Said(MailMessageFlags flag, bool set, bool oneConversation, int count) =>
        $"{(oneConversation ? "Konversation" : count == 1 ? "Eine Nachricht" : $"{count} Nachrichten")} {Done(flag, set)}.";

    /// <summary>"markiert" — the state the flag is in after the change.</summary>
    public static string Done(MailMessageFlags flag, bool set) => (flag, set) switch
    {
        (MailMessageFlags.Seen, true) => "als gelesen markiert",
        (MailMessageFlags.Seen, false) => "als ungelesen markiert",
        (MailMessageFlags.Answered, true) => "als beantwortet markiert",
        (MailMessageFlags.Answered, false) => "als unbeantwortet markiert",
        (_, true) => "markiert",
        (_, false) => "nicht mehr markiert"
    };

    /// <summary>
    /// Failure returns this exact text for a MailUidValidityChangedException.
    /// </summary>
    public const string FolderRebuilt = "Der Ordner wurde auf dem Server neu aufgebaut. Bitte aktualisieren (F5).";

    /// <summary>
    /// What a failed flag change says — named to the flag, never hardcoded to read/unread.
    /// The two gone cases say what happened instead: the
    /// message left the server, or the folder was rebuilt — both answered by reloading.
    /// </summary>
    public static string Failure(MailMessageFlags flag, Exception failure) => failure switch
    {
        MailMessageMissingException => "Diese Nachricht liegt nicht mehr auf dem Server. Bitte aktualisieren (F5).",
        MailUidValidityChangedException => FolderRebuilt,
        _ => FailureText.Quoting($"{Failed(flag)}", failure.Message)
    };

    /// <summary>
    /// Only Flagged reads as Markierung; Seen, Answered and every other flag read as
    /// Gelesen-Status.
    /// </summary>
    public static string Failed(MailMessageFlags flag) =>
        $"{(flag == MailMessageFlags.Flagged ? "Markierung" : "Gelesen-Status")} konnte nicht gesetzt werden";
}
