/*
 * One invitee's shown answer; Accepted is the zero value.
 */
namespace dorlerex.Core.Features.Calendars.Shaping;

public enum InviteeAnswerKind
{
	Accepted,
	Declined,
	Tentative,
	/// <summary>Invited, still waiting for an answer.</summary>
	Open,
	None,
}
