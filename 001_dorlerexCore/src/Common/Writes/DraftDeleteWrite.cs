/*
 * A queued removal of a draft's server copy for one account, carrying the UID together with its
 * UIDVALIDITY and the message id.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// Deletes a draft's server copy, named by its UID under the folder's UIDVALIDITY and by its
/// message id, for the given account.
/// </summary>
public sealed record DraftDeleteWrite(int AccountId, uint Uid, uint UidValidity, string MessageId)
	: IPendingWritePayload
{
	public PendingWriteKind Kind => PendingWriteKind.DraftDelete;
}
