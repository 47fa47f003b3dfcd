/*
 * Makes a new Message-ID on the sender's domain, or on MimeKit's default domain when the address
 * has none.
 */
using MimeKit.Utils;

namespace dorlerex.Core.Common.Mail;

public static class MessageIdBuilder
{
    public static string ForSender(string fromAddress)
    {
        var domain = DomainOf(fromAddress);
        return domain == null ? MimeUtils.GenerateMessageId() : MimeUtils.GenerateMessageId(domain);
    }

    public static string? DomainOf(string address)
    {
        var at = address.LastIndexOf('@');
        return at < 0 || at >= address.Length - 1 ? null : address[(at + 1)..];
    }
}
