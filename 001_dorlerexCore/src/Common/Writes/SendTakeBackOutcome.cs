/*
 * Results of trying to take back a queued send before transmission.
 */
namespace dorlerex.Core.Common.Writes;

public enum SendTakeBackOutcome
{
	/// <summary>There is no send to take back any more.</summary>
	NoSend,
	/// <summary>The message went back into the editor.</summary>
	TakenBack,
	/// <summary>The transmission has begun.</summary>
	BeingSent,
}
