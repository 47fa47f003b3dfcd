/*
 * Decides whether a top-level row drops out of the list under the current filter; rebuilds,
 * selection restores and child rows always keep the row.
 */
using dorlerex.Shared.Data;

namespace dorlerex.Core.Features.Mail.Services;

/// Entscheidet, ob eine Zeile die Liste verlässt, weil sie den Filter nicht mehr erfüllt
public static class RowDropRule
{
    /// Nur Zeilen der obersten Ebene verlassen die Liste, und nicht während die Zeilen neu aufgebaut
    /// oder die Auswahl wiederhergestellt wird
    public static bool Leaves(MailFilter filter, bool isChild, MailMessageFlags flags, bool hasAttachments,
        bool rowsAreBeingRebuilt, bool selectionIsBeingRestored)
    {
        if (rowsAreBeingRebuilt || selectionIsBeingRestored)
            return false;

        if (isChild)
            return false;

        // The filter check is made with the held state turned off.
        return !MailFilterRule.Matches(filter, flags, hasAttachments, isHeld: false);
    }
}
