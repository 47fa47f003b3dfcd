/*
 * A queued flag change holding two MailMessageFlags values, the flags to add and the flags to
 * remove, with Kind Flag.
 */
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// Changes a message's flags on the server: the flags to set and the flags to clear.
/// </summary>
public sealed record FlagWrite(
		MailMessageFlags Set,
		MailMessageFlags Cleared)
	: IPendingWritePayload
{
	public PendingWriteKind Kind => PendingWriteKind.Flag;
}
