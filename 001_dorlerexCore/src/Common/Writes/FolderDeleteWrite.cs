/*
 * A queued folder removal that carries no fields of its own and reports Kind DeleteFolder.
 */
using dorlerex.Core.Common.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// Removes a folder from the server.
/// </summary>
public sealed record FolderDeleteWrite : IPendingWritePayload
{
	public PendingWriteKind Kind => PendingWriteKind.FolderDelete;
}
