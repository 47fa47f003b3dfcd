/*
 * A queued folder creation carrying the new name and an optional parent id; a null ParentFolderId
 * means the folder has no parent.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// Creates a folder on the account's server, under the parent folder when one is given.
/// </summary>
public sealed record FolderCreateWrite(int? ParentFolderId, string Name) : IPendingWritePayload
{
	public PendingWriteKind Kind => PendingWriteKind.FolderCreate;
}
