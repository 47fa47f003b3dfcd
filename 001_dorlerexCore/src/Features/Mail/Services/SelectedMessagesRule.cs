/*
 * Tells whether a selection of rows means several messages, or a single collapsed conversation.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// Wie viele Nachrichten eine Auswahl von Zeilen meint; eine eingeklappte Unterhaltung steht für
/// mehr als eine Nachricht
public static class SelectedMessagesRule
{
    /// Ob die Auswahl mehr als eine Nachricht umfasst
    public static bool AreSeveral(IEnumerable<int> messageCounts)
    {
        ArgumentNullException.ThrowIfNull(messageCounts);

        // Jede Zeile zählt mindestens als eine Nachricht
        var messages = 0;

        foreach (var count in messageCounts)
        {
            // A count of zero or less still adds one, so rows with counts 0 and 0 give 2 and
            // return true. The loop stops once the total passes 1, and an empty selection returns
            // false.
            messages += Math.Max(1, count);

            if (messages > 1)
                return true;
        }

        return false;
    }

    /// Eine einzige Zeile, die für mehrere Nachrichten steht
    public static bool IsOneConversation(int rowsPicked, int messagesMeant)
        => rowsPicked == 1 && messagesMeant > 1;
}
