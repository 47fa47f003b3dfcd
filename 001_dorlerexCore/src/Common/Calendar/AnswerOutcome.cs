/*
 * Where an invitation answer went, or why it could not be delivered.
 */
namespace dorlerex.Core.Common.Calendar;

public enum AnswerOutcome
{
	AppliedToReaders,
	ByMail,
	NotListed,
	NoOrganiser,
	/// <summary>The event that carried this message is no longer there to be answered on.</summary>
	EventGone
}
