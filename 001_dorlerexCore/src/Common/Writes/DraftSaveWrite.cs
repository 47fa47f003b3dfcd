/*
 * A queued upload of a local draft that carries only the draft's Guid, not its content.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// Copies a local draft to the server, named by the draft's id.
/// </summary>
public sealed record DraftSaveWrite(Guid DraftId) : IPendingWritePayload
{
	public PendingWriteKind Kind => PendingWriteKind.DraftSave;
}
