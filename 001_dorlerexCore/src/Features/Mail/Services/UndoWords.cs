/*
 * Words the outcome of taking a move back: how many messages went back, how many stayed where they
 * were moved to, and how many now lie in both accounts. Example: returned 8 and left 2 give
 * "8 Nachrichten zurückgelegt. 2 Nachrichten konnten nicht zurückgelegt werden."
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>The sentence an undo answers with.</summary>
public static class UndoWords
{
    public static string For(int returned, int left, int inBothAccounts)
    {
        List<string> said = [returned <= 0 ? "Nichts zurückgelegt." : MailMoveWords.Said(false, returned, "zurückgelegt")];

        if (left > 0)
        {
            said.Add(left == 1
                ? "Eine Nachricht konnte nicht zurückgelegt werden."
                : $"{left} Nachrichten konnten nicht zurückgelegt werden.");
        }

        if (inBothAccounts > 0)
        {
            said.Add(MailMoveWords.InBothAccounts(inBothAccounts == 1 ? "Eine Nachricht" : $"{inBothAccounts} Nachrichten", inBothAccounts));
        }

        return string.Join(" ", said);
    }
}
