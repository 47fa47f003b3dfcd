/*
 * New is the zero value; Draft means opened from a draft.
 */
namespace dorlerex.Core.Features.Mail;

/// <summary>How a composer was opened.</summary>
public enum ComposeMode
{
	New,
	Reply,
	ReplyAll,
	Forward,
	Draft
}
