/*
 * Builds the German text shown when a refused write was taken back. For a payload, a flag write
 * that names at least one of Read, Flagged or Important gets a sentence listing those changes;
 * every other payload falls back to a fixed sentence for its kind. Flag phrases come from
 * MailFlagWords.Done and are joined with commas and a final "und". A separate sentence covers a
 * failed sign-in, naming the account as given.
 */
using System.Linq;
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// Words for a write the server refused and that was taken back.
public static class PendingWriteWords
{
    /// <summary>
    /// The same three flags the carrier writes; other bits get no phrase.
    /// </summary>
    private static readonly MailMessageFlags[] NamedFlags =
    [
        MailMessageFlags.Seen,
        MailMessageFlags.Flagged,
        MailMessageFlags.Important,
    ];

    /// The taken-back words a row's own payload speaks: a flag write names the flags it
    /// was changing.
    public static string TakenBack(IPendingWritePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // A flag write that names none of these flags falls back to the generic Flag sentence.
        if (payload is FlagWrite flag)
        {
            List<string> done = FlagsDone(flag);

            if (done.Count > 0)
            {
                return "Zurückgenommen: Nachricht " + Joined(done)
                    + ". Der Server hat die Änderung nicht übernommen.";
            }
        }

        return TakenBack(payload.Kind);
    }

    /// <summary>
    /// Kinds outside this list throw ArgumentOutOfRangeException.
    /// </summary>
    public static string TakenBack(PendingWriteKind kind) => kind switch
    {
        PendingWriteKind.Flag
            => "Gelesen-Status oder Markierung konnte nicht gesetzt werden und wurde zurückgenommen.",
        PendingWriteKind.Move
            => "Die Nachricht konnte nicht verschoben werden und liegt wieder in ihrem Ordner.",
        PendingWriteKind.MoveUndo
            => "Die Nachricht konnte nicht zurückgelegt werden und liegt weiter dort, wohin sie verschoben wurde.",
        PendingWriteKind.DeleteForever
            => "Die Nachricht konnte nicht endgültig gelöscht werden und ist wieder da.",
        PendingWriteKind.FolderCreate
            => "Der Ordner konnte nicht angelegt werden und wurde wieder entfernt.",
        PendingWriteKind.FolderRename
            => "Der Ordner konnte nicht umbenannt werden und heißt wieder wie zuvor.",
        PendingWriteKind.FolderMove
            => "Der Ordner konnte nicht verschoben werden und liegt wieder an seinem Platz.",
        PendingWriteKind.FolderDelete
            => "Der Ordner konnte nicht gelöscht werden und ist wieder da.",
        PendingWriteKind.DraftSave
            => "Der Entwurf konnte nicht auf dem Server gespeichert werden.",
        PendingWriteKind.DraftDelete
            => "Der Entwurf konnte nicht vom Server gelöscht werden.",
        PendingWriteKind.Send
            => "Die Nachricht konnte nicht gesendet werden.",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// Said when signing in to the account failed: the changes are sent once it is signed in again.
    public static string WaitingForSignIn(string account)
        => "Anmeldung bei " + account + " fehlgeschlagen. Die Änderungen werden gesendet,"
            + " sobald das Konto wieder angemeldet ist.";

    /// <summary>
    /// Phrases for set flags come before phrases for cleared ones, each in NamedFlags order, so a
    /// flag in both lists gets two phrases.
    /// </summary>
    private static List<string> FlagsDone(FlagWrite write)
    {
        var phrases = new List<string>();

        phrases.AddRange(NamedFlags
            .Where(flag => write.Set.HasFlag(flag))
            .Select(flag => MailFlagWords.Done(flag, true)));
        phrases.AddRange(NamedFlags
            .Where(flag => write.Cleared.HasFlag(flag))
            .Select(flag => MailFlagWords.Done(flag, false)));

        return phrases;
    }

    /// <summary>
    /// This is only called with at least one phrase. For example, "a", "b", "c" becomes "a, b und
    /// c", and two phrases become "a und b".
    /// </summary>
    private static string Joined(List<string> phrases)
    {
        if (phrases.Count == 1)
        {
            return phrases[0];
        }

        return string.Join(", ", phrases.Take(phrases.Count - 1)) + " und " + phrases[^1];
    }
}
