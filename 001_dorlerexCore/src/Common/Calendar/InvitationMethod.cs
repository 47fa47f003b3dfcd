/*
 * Kinds of invitation message; Unknown is the zero value and default.
 */
namespace dorlerex.Core.Common.Calendar;

public enum InvitationMethod
{
	Unknown,
	Publish,
	Request,
	Reply,
	Cancel
}
