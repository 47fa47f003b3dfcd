/*
 * Three verdicts on an IMAP write: adopt, proceed, refuse.
 */
namespace dorlerex.Core.Features.Mail.Services;

public enum ImapWriteVerdict
{
	Adopt,
	Proceed,
	Refuse,
}
