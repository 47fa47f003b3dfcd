/*
 * Everything is the zero value; the last two keep a conversation to its own folder, with or
 * without Sent.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Which folders a conversation may be seen to continue into, from the view it is seen in.</summary>
public enum ConversationReach
{
	Everything,
	EverythingButTrashAndJunk,
	ItsOwn,
	ItsOwnAndSent,
}
