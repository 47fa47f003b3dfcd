/*
 * Pairs an invitation read from a message with the headers a reply to it must quote.
 */
namespace dorlerex.Core.Common.Calendar;

public sealed record ReceivedInvitation(Invitation Meeting, ReplyHeaders Headers);
