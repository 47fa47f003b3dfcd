/*
 * Turns a draft's To, Cc and Bcc text into MimeKit mailboxes: one merged list without repeats for
 * delivery, and a separate step that puts the Bcc addresses on the message itself.
 */
namespace dorlerex.Core.Features.Mail.Services;

public static class MailRecipients
{
    /// <summary>To, Cc and Bcc without repeats, for the envelope.</summary>
    public static IReadOnlyList<MimeKit.MailboxAddress> Envelope(MailDraft draft)
    {
        return [.. Parse(draft.To)
            .Concat(Parse(draft.Cc))
            .Concat(Parse(draft.Bcc))
            .DistinctBy(address => address.Address, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Adds the Bcc addresses to the message.</summary>
    public static void AddBlindCopies(MimeKit.MimeMessage message, MailDraft draft)
    {
        if (!string.IsNullOrWhiteSpace(draft.Bcc))
        {
            message.Bcc.AddRange(MimeKit.InternetAddressList.Parse(draft.Bcc));
        }
    }

    private static IEnumerable<MimeKit.MailboxAddress> Parse(string? addresses)
    {
        return string.IsNullOrWhiteSpace(addresses)
            ? []
            : MimeKit.InternetAddressList.Parse(addresses).Mailboxes;
    }
}
