/*
 * The answers an attendee can hold, plus None and Unknown.
 */
namespace dorlerex.Core.Common.Calendar;

public enum InvitationAnswer
{
	None,
	NeedsAction,
	Accepted,
	Declined,
	Tentative,
	Unknown
}
