/*
 * Sends a calendar invitation reply over the account's SMTP connection, then appends the same
 * message to the account's Sent folder. Recipients in To, Cc and Bcc are checked before any
 * connection is opened. The Sent copy is written only after the send has completed.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.TestRun;
using dorlerex.Shared.Data.Entities;
using MailKit.Net.Smtp;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Sends an invitation the way every other mail of the account's goes out:
/// over the account's SMTP connection, with a copy appended to its Sent folder.
/// </summary>
public sealed class InvitationMailer : IInvitationMailer
{
    private readonly MailConnectionFactory m_connections;
    private readonly RecipientGuard m_recipientGuard;
    private readonly MailAppendService m_append;

    public InvitationMailer(MailConnectionFactory connections, RecipientGuard recipientGuard, MailAppendService append)
    {
        m_connections = connections;
        m_recipientGuard = recipientGuard;
        m_append = append;
    }

    /// <inheritdoc />
    public async Task SendAsync(MailAccountEntity account, MimeMessage reply, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(reply);

        // Every recipient passes the guard before anything goes on the wire; an
        // invitation is mail like any other.
        m_recipientGuard.Check(reply.To.Mailboxes.Concat(reply.Cc.Mailboxes).Concat(reply.Bcc.Mailboxes)
            .Select(mailbox => mailbox.Address));

        // The using block disposes the connection even when sending throws. In that case the
        // exception skips the append, so no Sent copy is stored.
        using (var smtp = await m_connections.ConnectSmtpAsync(account, cancellationToken))
        {
            await smtp.SendAsync(reply, cancellationToken);
            // Passing true sends QUIT before the connection is closed.
            await smtp.DisconnectAsync(true, cancellationToken);
        }

        // Keep a copy of what was sent in the account's Sent folder.
        await m_append.AppendSentAsync(account, reply, cancellationToken);
    }
}
