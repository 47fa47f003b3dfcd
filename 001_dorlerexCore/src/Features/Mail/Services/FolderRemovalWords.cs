/*
 * Builds the German body text of the folder-removal dialog from the folder's message count and its
 * subfolder names. It also declares the records that carry the dialog's words, or a known refusal,
 * to the caller.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The question put to the user before a folder is removed.
/// </summary>
/// <param name="Title">The dialog's title.</param>
/// <param name="Message">What is in the folder.</param>
/// <param name="ConfirmLabel">The label of the button that removes the folder.</param>
/// <param name="CancelLabel">The label of the button that keeps it.</param>
public sealed record FolderRemovalQuestion(string Title, string Message, string ConfirmLabel, string CancelLabel);

/// <summary>
/// What asking about a folder's removal needs: the question, and, where the removal is already known not to be
/// able to go ahead, why — so a user who can do nothing about it is told that rather than asked to choose.
/// </summary>
/// <param name="Question">
/// The dialog to show, or <c>null</c> where the removal goes ahead with no question.
/// </param>
/// <param name="Refusal">
/// Why the removal cannot go ahead, where that is already known; otherwise <c>null</c>.
/// </param>
public sealed record FolderRemovalAsk(FolderRemovalQuestion? Question, string? Refusal);

/// <summary>
/// The folder-removal dialog's words, made in one place.
/// </summary>
public static class FolderRemovalWords
{
    /// <summary>
    /// What is in the folder, as this computer counted it.
    /// </summary>
    /// <param name="messages">The folder's message count.</param>
    /// <param name="children">The folder's subfolders: what the server may delete along with it.</param>
    public static string Message(int messages, IReadOnlyList<string> children)
    {
        // A null list throws; an empty list adds no subfolder sentence.
        ArgumentNullException.ThrowIfNull(children);

        // 0 gives the empty-folder sentence and 1 the singular. Any other count, negative ones
        // included, goes into the plural sentence.
        var what = messages switch
        {
            0 => "Der Ordner ist leer.",
            1 => "Der Ordner enthält eine Nachricht.",
            _ => $"Der Ordner enthält {messages} Nachrichten.",
        };

        var also = children.Count == 0
            ? string.Empty
            : $" Darin liegen außerdem: {string.Join(", ", children)}. Was damit geschieht, entscheidet der Server.";

        // The sentence that messages stay in Alle Nachrichten is added only when the count is not
        // 0, and the subfolder sentence comes last. Example: 2 messages and children A and B give
        // the plural sentence, then the keep sentence, then "Darin liegen außerdem: A, B."
        // followed by the server sentence.
        return $"{what}{(messages == 0 ? string.Empty : " Die Nachrichten selbst werden nicht gelöscht; sie bleiben in Alle Nachrichten.")}{also}";
    }
}
