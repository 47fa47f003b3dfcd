/*
 * Contract for sending a ready-built MimeKit reply through one stored mail account.
 */
using dorlerex.Shared.Data.Entities;
using MimeKit;

namespace dorlerex.Core.Common.Calendar;

/// <summary>Sends an answer to an invitation as mail from the given account.</summary>
public interface IInvitationMailer
{
	Task SendAsync(MailAccountEntity account, MimeMessage reply, CancellationToken cancellationToken = default);
}
