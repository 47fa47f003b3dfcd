/*
 * Maps the mail list filters to German labels and back, so a typed word can pick a filter by its
 * label or by its enum name.
 */
namespace dorlerex.Core.Features.Mail;

public static class MailFilterLabels
{
    public static string Label(MailFilter filter) => filter switch
    {
        MailFilter.All => "Alle",
        MailFilter.Unread => "Ungelesen",
        MailFilter.Attachment => "Anhang",
        MailFilter.Flagged => "Markiert",
        _ => filter.ToString(),
    };

    public static MailFilter? Find(string word)
    {
        if (string.IsNullOrWhiteSpace(word))
        {
            return null;
        }

        string trimmed = word.Trim();
        foreach (MailFilter filter in Enum.GetValues<MailFilter>())
        {
            // Either form matches, ignoring case and surrounding spaces, so both " unread" and
            // "Ungelesen" give Unread.
            if (string.Equals(filter.ToString(), trimmed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Label(filter), trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return filter;
            }
        }

        return null;
    }
}
