/*
 * Turns raw address header text into name and address pairs, keeping only entries that parse as
 * single mailboxes.
 */
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

public sealed record MailAddress(string Name, string Address);

public static class MailAddresses
{
    /// <summary>
    /// Reads a header value, however many addresses are stacked in it.
    /// </summary>
    public static IReadOnlyList<MailAddress> Parse(string? header)
    {
        // Blank or unparsable input yields an empty list rather than an error.
        if (string.IsNullOrWhiteSpace(header) || !InternetAddressList.TryParse(header, out var list))
        {
            return [];
        }

        return list
            .OfType<MailboxAddress>()
            .Where(mailbox => !string.IsNullOrWhiteSpace(mailbox.Address))
            .Select(mailbox => new MailAddress(
                string.IsNullOrWhiteSpace(mailbox.Name) ? mailbox.Address : mailbox.Name.Trim(),
                mailbox.Address.Trim().ToLowerInvariant()))
            .ToList();
    }

    /// <summary>
    /// Reads the given header fields, in the order given.
    /// </summary>
    public static IReadOnlyList<MailAddress> ParseFields(params IEnumerable<string> fields)
    {
        var addresses = new List<MailAddress>();
        // Each field is first split at AddressListBoundary and then parsed. Results keep field
        // order, and duplicates are not removed.
        addresses.AddRange(fields.SelectMany(AddressListBoundary.Split).SelectMany(Parse));
        return addresses;
    }
}
