/*
 * A queued server change that names only a folder id; its Kind marks it as a delete-forever of
 * every message in that folder.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// Deletes the folder's messages for good, which is what emptying a folder asks of every one
/// of them. Folder-scope: it names the folder only.
/// </summary>
public sealed record DeleteForeverWrite(int FolderId) : IPendingWritePayload
{
	public PendingWriteKind Kind => PendingWriteKind.DeleteForever;
}
