/*
 * Turns a stored MailListEntry into what a mail view shows about its sender and recipients.
 * Sender, SenderWords and SenderName all parse the same From string, so a From gives either a
 * "Von:" row or, when it holds no mailbox, fallback words. Build parses To and Cc. For Bcc it
 * reads the stored list on outgoing mails, but on received ones it infers one blind-copy row for
 * the reader from the account addresses, the List-Id header and Delivered-To. Rows with nobody in
 * them are dropped.
 */
namespace dorlerex.Core.Features.Mail.Services;

using mailAddress = dorlerex.Core.Features.Mail.Services.MailAddress;
using mailAddresses = dorlerex.Core.Features.Mail.Services.MailAddresses;

/// <summary>Derives a message's recipient rows from the stored list entry.</summary>
public static class RecipientRowBuilder
{
    /// <summary>The label of the address line.</summary>
    public const string LineLabel = "An:";

    private const string FromLabel = "Von:";
    private const string ToLabel = "An:";
    private const string CcLabel = "Cc:";
    private const string BccLabel = "Bcc:";

    /// <summary>The name a blind copy's reader is shown under.</summary>
    private const string ReaderName = "ich";

    /// <summary>What the sender's words say when there is nobody.</summary>
    public const string UnknownSender = "Unbekannter Absender";

    /// <summary>The sender, read from a mail.</summary>
    public static RecipientRow Sender(MailListEntry entry)
        => new(FromLabel, mailAddresses.Parse(entry.From));

    /// <summary>
    /// The sender's words, or null if an "Von:" row says them.
    /// </summary>
    /// <remarks>
    /// A From that holds a mailbox is shown as a row; only one without a
    /// mailbox is given as words.
    /// </remarks>
    public static string? SenderWords(MailListEntry entry)
    {
        // A From that parses to at least one mailbox is left to the Sender row, so the words and
        // the row never both appear.
        if (mailAddresses.Parse(entry.From).Count > 0)
        {
            return null;
        }

        // A blank From gives UnknownSender; any other From without a parsable mailbox is handed as
        // raw text to SenderNames.Named.
        return string.IsNullOrWhiteSpace(entry.From)
            ? UnknownSender
            : dorlerex.Core.Common.Mail.SenderNames.Named(entry.From);
    }

    /// <summary>
    /// Who sent this, for a list of mails where the mailbox takes up room.
    /// </summary>
    /// <remarks>
    /// Without sender words, the names of the parsed senders are joined.
    /// </remarks>
    public static string SenderName(MailListEntry entry)
        => SenderWords(entry)
            ?? string.Join(", ", Sender(entry).People.Select(person => person.Name));

    /// <summary>Every recipient, in the order a person reads them.</summary>
    public static IReadOnlyList<RecipientRow> Build(
        MailListEntry entry,
        IReadOnlyList<string> accountAddresses)
    {
        IReadOnlyList<mailAddress> to = mailAddresses.Parse(entry.To);
        IReadOnlyList<mailAddress> cc = mailAddresses.Parse(entry.Cc);
        // For received mails the stored Bcc is not read; BlindCopyReader yields either nothing or
        // a single row for the reader.
        IReadOnlyList<mailAddress> bcc = entry.IsOutgoing
            ? mailAddresses.Parse(entry.Bcc)
            : BlindCopyReader(entry, to, cc, accountAddresses);

        List<RecipientRow> rows = [];
        // The rows keep the order To, Cc, Bcc, and empty ones are dropped, so an entry where
        // nothing parses gives an empty list.
        rows.AddRange(
            new RecipientRow[]
                {
                    new(ToLabel, to),
                    new(CcLabel, cc),
                    new(BccLabel, bcc),
                }
            .Where(row => row.People.Count > 0));
        return rows;
    }

    /// <summary>
    /// Names the reader of a received mail that reached the account as a blind copy.
    /// </summary>
    /// <remarks>
    /// A received mail that names none of the account's addresses in To or Cc
    /// and did not come through a mailing list is taken as a blind copy.
    /// </remarks>
    private static IReadOnlyList<mailAddress> BlindCopyReader(
        MailListEntry entry,
        IReadOnlyList<mailAddress> to,
        IReadOnlyList<mailAddress> cc,
        IReadOnlyList<string> accountAddresses)
    {
        // Without account addresses there is no reader to name.
        if (accountAddresses.Count == 0)
        {
            return Array.Empty<mailAddress>();
        }

        bool addressesUs = to.Concat(cc).Any(
            person => accountAddresses.Contains(person.Address, StringComparer.OrdinalIgnoreCase));
        // Any non-blank List-Id header counts as list delivery and rules out the blind-copy guess,
        // even when no account address is named.
        bool throughAList = !string.IsNullOrWhiteSpace(entry.ListIdHeader);
        if (addressesUs || throughAList)
        {
            return Array.Empty<mailAddress>();
        }

        // The reader is shown under the fixed ReaderName with the account address that
        // ReaderAddress picks.
        return
        [
            new mailAddress(ReaderName, ReaderAddress(entry.DeliveredTo, accountAddresses)),
        ];
    }

    /// <summary>
    /// Which account a blind copy is addressed to: the one it was delivered
    /// to, or the list's first if the delivery did not say.
    /// </summary>
    private static string ReaderAddress(string deliveredTo, IReadOnlyList<string> accountAddresses)
    {
        // delivered is null when DeliveredTo parses to nothing; string.Equals with null is then
        // false for every account, so the first account is used.
        string? delivered = mailAddresses.Parse(deliveredTo).FirstOrDefault()?.Address;
        string? named = accountAddresses.FirstOrDefault(
            address => string.Equals(address.Trim(), delivered, StringComparison.OrdinalIgnoreCase));
        return (named ?? accountAddresses[0]).Trim().ToLowerInvariant();
    }
}
