/*
 * Records a queued rename of a folder as a pending-write payload. The overlay keeps only Name, so
 * a later rename of the same folder replaces it.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// An offline rename of a folder.
/// </summary>
/// <param name="FromName">The name it had when it was queued.</param>
/// <param name="Name">The name to rename it to.</param>
public sealed record FolderRenameWrite(string FromName, string Name)
: IPendingWritePayload
{
    public PendingWriteKind Kind => PendingWriteKind.FolderRename;
}
