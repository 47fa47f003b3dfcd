/*
 * Everywhere, the zero value, means the full reach.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Whether an action was written everywhere or only in a view's own handling.</summary>
public enum MailActionReach
{
	Everywhere,
	ThisViewOnly,
}
