/*
 * Delivers one composed message and files it in the account's Sent folder, all on a thread-pool
 * task handed to the shared background work. SendAsync only schedules; SendOnPoolAsync refuses
 * drafts without valid recipients or accounts without a sender address, builds the MIME message,
 * passes the envelope through the recipient guard, sends over SMTP, then appends the stored copy.
 * Last, a Sent read-back is requested; for providers that file their own sent mail, IsFiledAsync
 * is supplied to look up the Message-ID in the local database. Each method opens its own database
 * context and always disposes it.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.TestRun;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using MailKit.Net.Smtp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The send half of mail composition: turns a draft into a MIME message, delivers it over
/// the account's SMTP connection, stores it in the "Sent" folder.
/// </summary>
/// <remarks>
/// The work runs on the thread pool and is tracked by the shared background work, so no
/// SMTP transfer happens on the caller's thread.
/// </remarks>
public sealed class MailSendService
{
    /// <summary>
    /// Collaborators are held only for use during sends; none carries state from one message to the
    /// next.
    /// </summary>
    private readonly MailConnectionFactory m_connections;
    private readonly RecipientGuard m_recipientGuard;
    private readonly MailAppendService m_append;
    private readonly FolderReadBack m_folderReadBack;
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly BackgroundWork m_background;
    private readonly ILogger<MailSendService> m_logger;

    /// <summary>
    /// Only stores the dependencies; no database or SMTP work happens here.
    /// </summary>
    public MailSendService(
        MailConnectionFactory connections,
        RecipientGuard recipientGuard,
        MailAppendService append,
        FolderReadBack folderReadBack,
        IDbContextFactory<MailDbContext> dbFactory,
        BackgroundWork background,
        ILogger<MailSendService> logger)
    {
        m_connections = connections;
        m_recipientGuard = recipientGuard;
        m_append = append;
        m_folderReadBack = folderReadBack;
        m_dbFactory = dbFactory;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>
    /// Runs the send on a pool thread and hands the task to the shared background work.
    /// The caller minted <paramref name="messageId"/>.
    /// </summary>
    public Task SendAsync(int accountId, MailDraft draft, string messageId,
        CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => SendOnPoolAsync(accountId, draft, messageId, cancellationToken),
            cancellationToken));

    /// <summary>One message, on a pool thread: deliver, then store in the "Sent" folder.</summary>
    private async Task SendOnPoolAsync(int accountId, MailDraft draft, string messageId, CancellationToken cancellationToken)
    {
        // A draft without a parseable recipient is refused before the database or SMTP
        // is touched.
        if (!InternetAddressList.TryParse(draft.To, out InternetAddressList recipients) || recipients.Count == 0)
        {
            // Thrown inside the pool task, so the refusal surfaces as a faulted task from
            // SendAsync rather than synchronously.
            throw new MailSendRefusedException("No valid recipient address.");
        }

        // A fresh context per send, disposed in the finally block even when a refusal or SMTP
        // failure ends the send early.
        MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // Read without tracking, since the account is only read; a missing id refuses the
            // send.
            MailAccountEntity account = await db.MailAccounts
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken)
                ?? throw new MailSendRefusedException($"Account {accountId} not found.");

            // This address serves both as the From header and as the SMTP sender, so without it
            // nothing can be sent.
            string from = account.EmailHint
                ?? throw new MailSendRefusedException($"Account {accountId} has no email address.");

            // The callback only logs a Message-Id that MimeKit will not accept in the threading
            // headers, so the reply is still sent.
            MimeMessage message = MailMessageFactory.Build(draft, account.DisplayName, from, messageId, id =>
                m_logger.LogWarning(
                    "Left Message-Id {MessageId} out of the threading headers of the reply from account {AccountId}, as MimeKit refuses it",
                    id,
                    accountId));

            // Checked before connecting, so a refused message costs no round trip.
            IReadOnlyList<MailboxAddress> envelope = MailRecipients.Envelope(draft);
            // Runs after the message is built but before any connection, so a guard refusal leaves
            // no SMTP session behind.
            m_recipientGuard.Check(envelope.Select(address => address.Address));

            using SmtpClient client = await m_connections.ConnectSmtpAsync(account, cancellationToken);

            // Explicit envelope taken from the draft, not from the headers, so blind
            // copies are delivered too.
            await client.SendAsync(message, new MailboxAddress(account.DisplayName, from), envelope,
                cancellationToken);
            // Sends QUIT cleanly; if SendAsync throws first, the using declaration still disposes
            // the client.
            await client.DisconnectAsync(quit: true, cancellationToken);
            m_logger.LogInformation(
                "Sent message {MessageId} from {Account} to {Recipients} recipient(s) (pool thread {OnPool})",
                messageId, from, envelope.Count, Thread.CurrentThread.IsThreadPoolThread);

            // The blind copies are added to the stored copy only, after the transfer.
            MailRecipients.AddBlindCopies(message, draft);

            // Reached only after a successful transfer, so a failed delivery never leaves a copy
            // in Sent.
            await m_append.AppendSentAsync(account, message, cancellationToken);

            // Where the provider stores its own sent mail, the read-back confirms that this
            // very message reached the Sent folder; elsewhere no confirmation is given.
            Func<CancellationToken, Task<bool>>? isFiled = MailAppendService.StoresSentMailItself(account)
                ? token => IsFiledAsync(accountId, messageId, token)
                : null;

            // With a null callback the read-back runs without confirming this message; it gets the
            // same cancellation token as the send.
            m_folderReadBack.ReadBackBehind(accountId, MailFolderRole.Sent, "after a send", cancellationToken,
                isFiled);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>Whether a Sent placement of this very <c>Message-ID</c> reached the local copy.</summary>
    private async Task<bool> IsFiledAsync(int accountId, string messageId, CancellationToken cancellationToken)
    {
        // The bare form is what the SQL substring filter searches for, so variants of the stored
        // id still match.
        string bare = MessageIds.Bare(messageId);
        MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // Narrowed in SQL by a substring match on the bare id, then compared exactly
            // in memory.
            List<string?> filed = await db.MailFolderMessages
                .AsNoTracking()
                .Where(placement => placement.Folder.AccountId == accountId
                    && placement.Folder.IsSent
                    && placement.Message.EnvelopeMessageId != null
                    && placement.Message.EnvelopeMessageId.Contains(bare))
                .Select(placement => placement.Message.EnvelopeMessageId)
                .ToListAsync(cancellationToken);

            // The substring query can return longer ids that merely contain the bare one;
            // MessageIds.Same makes the final decision against the full id.
            return filed.Any(id => MessageIds.Same(id, messageId));
        }
        finally
        {
            // Released even when the query is cancelled or fails.
            await db.DisposeAsync();
        }
    }
}
