/*
 * List filters; All, the zero value, filters nothing out.
 */
namespace dorlerex.Core.Features.Mail;

public enum MailFilter
{
	All,
	Unread,
	Attachment,
	Flagged
}
