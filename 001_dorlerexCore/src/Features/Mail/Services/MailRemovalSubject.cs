/*
 * Three wording cases: one message, one conversation, several.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Who a removal is for, for the confirmation's wording.</summary>
public enum MailRemovalSubject
{
	Message,
	Conversation,
	Several,
}
