/*
 * Builds the head texts of the conversation view: the subject from the newest entry, the
 * participant names and a German message count.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The quotation name of one conversation message and the head text below a reading selection.
/// </summary>
public sealed record ConversationSender(string From, bool IsOutgoing);

public static class ConversationText
{
    /// <summary>
    /// The singular is used only for exactly one; 0 gives 0 Nachrichten.
    /// </summary>
    public static string CountText(int count) => count == 1 ? "1 Nachricht" : $"{count} Nachrichten";

    public static string Subject(IReadOnlyList<MailListEntry> newestFirst)
        => newestFirst.Count > 0 ? newestFirst[0].Subject : string.Empty;

    /// <summary>
    /// Empty names are dropped, and names differing only in case appear once.
    /// </summary>
    public static string Participants(IEnumerable<string> sendersOldestFirst)
        => string.Join(", ",
                       sendersOldestFirst.Select(Common.Mail.SenderNames.Named)
                                         .Where(name => name.Length > 0)
                                         .Distinct(StringComparer.CurrentCultureIgnoreCase));

    public static string RecipientText(string to) => "an " + Common.Mail.SenderNames.Named(to);
}
