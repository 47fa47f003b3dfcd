/*
 * Uploads composed messages to the account's IMAP server through the connection
 * ImapSessionProvider lends for each call. Sent copies and drafts go to special folders resolved
 * from the server. AppendToFolderAsync instead targets a folder by its full server name and sets
 * the internal date explicitly. Sent copies are skipped for Gmail outgoing hosts, and their
 * failures are only logged. Draft and named-folder appends let errors reach the caller and return
 * the server's uid when it reports one.
 */
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;
using MimeKit;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Uploads a message the client has composed — a copy the server keeps in <c>Sent</c>, a
/// saved draft, or a message for a named folder — over the account's shared connection
/// (<see cref="ImapSessionProvider"/>).
/// </summary>
/// <remarks>
/// A failed sent copy is logged and swallowed: a message that left via SMTP and failed to
/// store is not worth an alert.
/// </remarks>
public sealed class MailAppendService
{
    private readonly ImapSessionProvider m_sessions;
    private readonly ILogger<MailAppendService> m_logger;

    public MailAppendService(ImapSessionProvider sessions, ILogger<MailAppendService> logger)
    {
        m_sessions = sessions;
        m_logger = logger;
    }

    /// <summary>
    /// Stores a copy of a message that just went out, so it also appears where the user
    /// expects it: in <c>Sent</c>, already read.
    /// </summary>
    public async Task AppendSentAsync(
        MailAccountEntity account,
        MimeMessage message,
        CancellationToken cancellationToken = default)
    {
        // The check looks only at the outgoing host. An account whose SMTP host ends in gmail.com
        // or googlemail.com never gets an appended sent copy, whatever its IMAP host.
        if (StoresSentMailItself(account))
        {
            m_logger.LogDebug("Account {AccountId} stores sent mail server-side; skipping APPEND", account.Id);
            return;
        }

        try
        {
            // Seen marks the copy as read. The request carries no internal date, so the server
            // assigns one.
            await AppendAsync(account, SpecialFolder.Sent, message, MessageFlags.Seen, cancellationToken);
        }
        catch (Exception ex)
        {
            // The mail went out. Not having a sent copy is annoying, not an error the user
            // can fix by retrying — so no alert, just a record to look at.
            m_logger.LogWarning(ex, "Could not store the sent copy for account {AccountId}", account.Id);
        }
    }

    /// <summary>Stores a draft in the account's drafts folder, as read and flagged as a draft.</summary>
    public Task<UniqueId?> AppendDraftAsync(
        MailAccountEntity account,
        MimeMessage message,
        CancellationToken cancellationToken = default)
        => AppendAsync(
            account,
            SpecialFolder.Drafts,
            message,
            MessageFlags.Seen | MessageFlags.Draft,
            cancellationToken);

    /// <summary>
    /// Appends a message into the account's named IMAP folder, with the given
    /// flags and internal date.
    /// </summary>
    public Task<UniqueId?> AppendToFolderAsync(
        MailAccountEntity account,
        string serverFolderId,
        MimeMessage message,
        MessageFlags flags,
        DateTimeOffset internalDate,
        CancellationToken cancellationToken = default)
        => m_sessions.UseAsync(account, async (ImapClient client, CancellationToken ct) =>
        {
            // The folder is looked up by its full server id. An unknown id makes GetFolderAsync
            // throw, and the exception reaches the caller.
            var uid = await (await client.GetFolderAsync(serverFolderId, ct))
                .AppendAsync(new AppendRequest(message, flags, internalDate), ct);
            // uid?.Id logs null when the server returned no uid for the appended message.
            m_logger.LogInformation("Uploaded a message to {Folder} on account {AccountId} as uid {Uid}",
                serverFolderId, account.Id, uid?.Id);
            // The uid is null when the server does not report one, so callers must handle a
            // missing uid.
            return uid;
        }, cancellationToken);

    /// <summary>
    /// Gmail keeps its own copy of everything sent through its SMTP server, so appending
    /// one would store it twice.
    /// </summary>
    public static bool StoresSentMailItself(MailAccountEntity account)
        => account.OutgoingHost.EndsWith("gmail.com", StringComparison.OrdinalIgnoreCase)
           || account.OutgoingHost.EndsWith("googlemail.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appends a message into one of the account's special folders, with the given flags.
    /// </summary>
    private Task<UniqueId?> AppendAsync(
        MailAccountEntity account,
        SpecialFolder special,
        MimeMessage message,
        MessageFlags flags,
        CancellationToken cancellationToken)
        => m_sessions.UseAsync(account, async (ImapClient client, CancellationToken ct) =>
        {
            // GetFolder(special) throws NotSupportedException when the server advertises no
            // special-use folders, and returns null when it does but lacks this one. Both cases
            // end in the same InvalidOperationException below.
            IMailFolder? folder = null;
            try
            {
                folder = client.GetFolder(special);
            }
            catch (NotSupportedException)
            {
            }

            if (folder is null)
            {
                throw new InvalidOperationException($"Das Konto bietet keinen Ordner für {special}, die Nachricht kann dort nicht abgelegt werden.");
            }

            // Exceptions from the append propagate out of UseAsync; among this class's callers
            // only AppendSentAsync swallows them.
            var uid = await folder.AppendAsync(new AppendRequest(message, flags), ct);
            m_logger.LogInformation(
                "Stored a message in {Folder} for account {AccountId}",
                folder.FullName, account.Id);
            return uid;
        }, cancellationToken);
}
