/*
 * Contract that turns a stored account into a connected, signed-in MailKit ImapClient.
 */
using dorlerex.Shared.Data.Entities;
using MailKit.Net.Imap;

namespace dorlerex.Core.Common.Mail;

/// <summary>
/// Connects and signs in to a mail account's IMAP server.
/// </summary>
public interface IImapConnector
{
	Task<ImapClient> ConnectImapAsync(MailAccountEntity account, CancellationToken cancellationToken = default);
}
