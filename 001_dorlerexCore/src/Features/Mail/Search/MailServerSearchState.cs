/*
 * States of a server search; Offered is the zero value.
 */
namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// Where the surface stands on going to the server.
/// </summary>
public enum MailServerSearchState
{
	Offered,
	Running,
	Answered,
	Failed,
}
