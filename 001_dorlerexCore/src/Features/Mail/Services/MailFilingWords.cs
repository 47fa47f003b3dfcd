/*
 * Turns a MailMoveOutcome into one German sentence for the completion band, choosing among three
 * cases: a split where nothing moved, a plain move, and a move whose split left some messages in
 * both accounts.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What the UI says after filing: a report of what already happened, never an offer, never a plea
/// to hurry. The completion band — <c>aria-live</c> — keeps
/// the last words until the next ones, so there is nothing to close.
/// </summary>
public static class MailFilingWords
{
    /// <summary>
    /// What <c>MailMoveService.MoveAsync</c> did, said plainly: "Die Konversation wurde
    /// verschoben" or "{n} Nachrichten wurden verschoben" when it moved at all. A split duplicates
    /// the other part to its Archive folder, and that is said in the same breath
    /// ("Die Konversation wurde verschoben. 1 weitere liegt in beiden Konten.") — otherwise the
    /// next sync would bring it back and the message would read as undone.
    /// </summary>
    public static string Moved(MailMoveOutcome outcome, bool oneConversation)
    {
        if (outcome.IsSplit && outcome.Moved == 0)
        {
            // Every placement is in Archive already: nothing was filed, nothing moved — the
            // duplicate cannot be marked there (MailMoveOutcome.Plural). Never "verschoben".
            string both = outcome.InBothPlaces == 1 ? "Die Nachricht" : $"{outcome.InBothPlaces} Nachrichten";

            // Example: InBothPlaces 3 gives "3 Nachrichten" to InBothAccounts, and the failure
            // sentence is appended after a space.
            return MailMoveWords.InBothAccounts(both, outcome.InBothPlaces) + " Das Aufräumen ist fehlgeschlagen.";
        }

        string moved = MailMoveWords.Said(oneConversation, outcome.Moved, "verschoben");

        // Without a split the moved sentence stands alone, and InBothPlaces is not consulted.
        if (!outcome.IsSplit)
        {
            return moved;
        }

        string kept = MailMoveWords.InBothAccounts($"{outcome.InBothPlaces} weitere", outcome.InBothPlaces);

        // Example: a split with InBothPlaces 1 passes "1 weitere", and the two sentences are
        // joined by one space.
        return $"{moved} {kept}";
    }
}
